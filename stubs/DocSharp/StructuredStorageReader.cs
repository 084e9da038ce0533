// Stand-in for DocSharp.Binary.StructuredStorage.Reader (DocSharp.Binary is not served here).
// Only what Indexing/Extraction/DocumentMetadataReader.cs calls: the constructor over a stream,
// FullNameOfAllEntries and GetStream. It hands on to OpenMcdf (brought in by MsgReader). Entry
// names are full paths from the root, each part led by a backslash ("\Storage\Stream").
using System.IO;
using OpenMcdf;

namespace DocSharp.Binary.StructuredStorage.Reader
{
    public sealed class StructuredStorageReader : IDisposable
    {
        private readonly RootStorage _root;

        public StructuredStorageReader(Stream stream)
        {
            _root = RootStorage.Open(stream, StorageModeFlags.LeaveOpen);
        }

        /// <summary>Full names of every storage and stream in the file.</summary>
        public ICollection<string> FullNameOfAllEntries
        {
            get
            {
                var names = new List<string>();
                Collect(_root, string.Empty, names);
                return names;
            }
        }

        /// <summary>Opens a stream by its full name; throws when there is none.</summary>
        public Stream GetStream(string fullName)
        {
            var parts = fullName.Split('\\', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) throw new FileNotFoundException(fullName);
            Storage storage = _root;
            for (int i = 0; i < parts.Length - 1; i++)
                storage = storage.OpenStorage(parts[i]);
            return storage.OpenStream(parts[^1]);
        }

        public void Dispose() => _root.Dispose();

        private static void Collect(Storage storage, string prefix, List<string> names)
        {
            foreach (var entry in storage.EnumerateEntries())
            {
                var name = prefix + "\\" + entry.Name;
                names.Add(name);
                if (entry.Type == EntryType.Storage)
                    Collect(storage.OpenStorage(entry.Name), name, names);
            }
        }
    }
}
