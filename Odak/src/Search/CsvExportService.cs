/*
 * Builds the whole export in memory as semicolon-separated text. It writes one localized header
 * line, then one line per result with the file name, extension, size, index name and path. Every
 * text field goes through the escaping helper, and the size is written raw.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Odak.Localization;
using Odak.Models;

namespace Odak.Search
{
    /// <summary>Eksport wyników wyszukiwania do pliku CSV.</summary>
    public class CsvExportService
    {
        public string ExportToCsv(IEnumerable<SearchResult> results)
        {
            var sb = new StringBuilder();
            // U+FEFF goes first as a byte order mark, so whatever encoding the caller saves with
            // starts with one.
            sb.Append('\uFEFF');
            sb.AppendLine(Loc.T("Export_CsvHeader"));

            foreach (var result in results)
            {
                sb.AppendLine($"{EscapeCsvField(result.FileName)};{EscapeCsvField(result.Extension)};{result.Size};{EscapeCsvField(result.IndexName)};{EscapeCsvField(result.Path)}");
            }

            return sb.ToString();
        }

        private string EscapeCsvField(string field)
        {
            if (string.IsNullOrEmpty(field))
            {
                return "";
            }

            // Zabezpieczenie przed CSV Injection (Formula Injection)
            if (field[0] == '\t' || field[0] == '\r' || field[0] == '=' || field[0] == '+' || field[0] == '-' || field[0] == '@')
            {
                field = "'" + field;
            }

            string escapedField = field.Replace("\"", "\"\"");

            // The field is wrapped in quotes when it holds the separator, a quote, a line break or
            // edge whitespace. For example, a"b was doubled to a""b and is returned as "a""b".
            if (escapedField.Contains(";") || escapedField.Contains("\"") ||
                escapedField.Contains("\n") || escapedField.Contains("\r") ||
                escapedField.Trim() != escapedField)
            {
                return $"\"{escapedField}\"";
            }

            return escapedField;
        }
    }
}
