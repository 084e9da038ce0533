using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Odak.Configuration;

namespace Odak.Search
{
    /// <summary>
    /// The search history: every search the main window runs is recorded in a SQLite database in the
    /// app data folder, and the most recent distinct queries are listed from it.
    /// </summary>
    public class SearchHistoryService
    {
        private const string FileName = "arama_gecmisi.db";
        private readonly string _folder;
        private readonly string _connectionString;

        public SearchHistoryService(string? folder = null)
        {
            _folder = folder ?? UserSettingsService.DefaultFolder;
            _connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(_folder, FileName) }.ToString();
        }

        /// <summary>Creates the folder and the history table when they are missing.</summary>
        public async Task InitializeDatabaseAsync()
        {
            Directory.CreateDirectory(_folder);
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText =
                "CREATE TABLE IF NOT EXISTS SearchHistory (" +
                "Id INTEGER PRIMARY KEY AUTOINCREMENT, Query TEXT NOT NULL)";
            await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        /// <summary>Records one search.</summary>
        public async Task AddSearchAsync(string query)
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = "INSERT INTO SearchHistory (Query) VALUES ($query)";
            command.Parameters.AddWithValue("$query", query);
            await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// The latest distinct queries, newest first. A query searched several times is listed once,
        /// in the place of its last search.
        /// </summary>
        public async Task<List<string>> GetRecentSearchesAsync(int count)
        {
            var queries = new List<string>();
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText =
                "SELECT Query FROM SearchHistory GROUP BY Query ORDER BY MAX(Id) DESC LIMIT $count";
            command.Parameters.AddWithValue("$count", count);
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
                queries.Add(reader.GetString(0));
            return queries;
        }
    }
}
