using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Odak.Indexing.Extraction;
using Odak.Models;

namespace Odak.Search
{
    /// <summary>
    /// Doczytuje twórcę, autora ostatniej zmiany i datę utworzenia pliku.
    ///
    /// Wywoływane leniwie dla pojedynczego wiersza; wynik trafia do obiektu wiersza.
    /// </summary>
    public static class FileMetadataLoader
    {
        // Najwyżej trzy równoległe odczyty metadanych z dysku.
        private static readonly SemaphoreSlim _gate = new(3, 3);
        private static readonly ConcurrentDictionary<string, DocumentMetadata> _cache =
            new(global::System.StringComparer.OrdinalIgnoreCase);
        private const int MaxCacheEntries = 20_000;

        /// <summary>
        /// Zleca odczyt metadanych dla wiersza (raz na wiersz). Wyniki są buforowane według
        /// ścieżki i daty modyfikacji; ścieżki zawierające "||" są pomijane.
        /// </summary>
        public static void Request(SearchResult item)
        {
            // Only the first call per row gets through, including when that call is skipped or its
            // read fails. A row is therefore never retried.
            if (!item.TryClaimMetadataLoad())
                return;

            if (item.Path.Contains("||"))
                return;

            // The modification ticks give a changed file a new cache entry. Paths compare
            // case-insensitively.
            string key = item.Path + "|" + item.ModificationDate.Ticks.ToString();
            if (_cache.TryGetValue(key, out DocumentMetadata cached))
            {
                Apply(item, cached);
                return;
            }

            _ = Task.Run(async () =>
            {
                // The wait sits outside the try, so Release runs only after a wait has succeeded.
                await _gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    // A failed read caches nothing and leaves the row without metadata.
                    var meta = DocumentMetadataReader.Read(item.Path);
                    // The cache is capped by dropping every entry at 20,000 rather than evicting
                    // single ones.
                    if (_cache.Count >= MaxCacheEntries)
                        _cache.Clear();
                    _cache[key] = meta;
                    Apply(item, meta);
                }
                catch
                {
                    // Brak metadanych jest lepszy niż wyjątek z komórki siatki.
                }
                finally
                {
                    _gate.Release();
                }
            });
        }

        private static void Apply(SearchResult item, DocumentMetadata meta)
        {
            // A missing creation date leaves CreationDate null.
            item.CreationDate = meta.CreatedUtc?.ToLocalTime();
            item.Author = meta.Author;
            item.LastAuthor = meta.LastAuthor;
        }
    }
}
