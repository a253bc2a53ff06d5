using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace BridaTec.Launcher
{
    /// <summary>
    /// Remembers the hash of each file on disk, keyed by size and write time, so the
    /// verify pass does not re-read every file on every launch. A cached hash is reused
    /// only while size and timestamp still match; anything replaced or edited is
    /// hashed again. The first verify (no cache yet) is therefore unchanged.
    /// </summary>
    internal sealed class HashCache
    {
        private readonly string _path;
        /// <summary>
        /// Keys are relative paths compared case-insensitively, as Windows paths are.
        /// </summary>
        private readonly Dictionary<string, Entry> _entries =
            new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        private struct Entry
        {
            public long Size;
            public long WriteTicks;
            public string Hash;
        }

        public HashCache(string path)
        {
            _path = path;
            // Without a cache file the cache starts empty and every file is hashed.
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path))
            {
                // Each line holds the path, size, UTC write ticks and hash, separated by tabs.
                // Malformed lines are skipped, and a later duplicate path replaces an earlier one.
                string[] f = line.Split('\t');
                if (f.Length != 4) continue;
                long size, ticks;
                if (!long.TryParse(f[1], out size) || !long.TryParse(f[2], out ticks)) continue;
                _entries[f[0]] = new Entry { Size = size, WriteTicks = ticks, Hash = f[3] };
            }
        }

        /// <summary>Hash of `fullPath`, reusing the cached value while the file is unchanged.</summary>
        public string HashOf(string relativePath, string fullPath)
        {
            FileInfo info = new FileInfo(fullPath);
            // Only the lookup is locked, so hashing runs outside the lock and several files can be
            // hashed at once.
            lock (_entries)
            {
                Entry e;
                // Both size and UTC write time must match for the cached hash to be reused.
                if (_entries.TryGetValue(relativePath, out e) && e.Size == info.Length &&
                    e.WriteTicks == info.LastWriteTimeUtc.Ticks)
                    return e.Hash;
            }
            string hash = Sha256(fullPath);
            Remember(relativePath, info, hash);
            return hash;
        }

        /// <summary>Record a hash already computed, e.g. on download, so the next verify is free.</summary>
        public void Remember(string relativePath, string fullPath, string hash)
        {
            // Size and time are read now, so call this only once the file is fully written.
            Remember(relativePath, new FileInfo(fullPath), hash);
        }

        public void Save()
        {
            List<string> lines = new List<string>();
            // Lines are gathered under the lock and written after it, replacing the whole file.
            lock (_entries)
                foreach (KeyValuePair<string, Entry> kv in _entries)
                    lines.Add(string.Format("{0}\t{1}\t{2}\t{3}",
                        kv.Key, kv.Value.Size, kv.Value.WriteTicks, kv.Value.Hash));
            File.WriteAllLines(_path, lines);
        }

        public static string Sha256(string fullPath)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(fullPath))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        private void Remember(string relativePath, FileInfo info, string hash)
        {
            // Replaces any earlier entry for the same path.
            lock (_entries)
                _entries[relativePath] = new Entry { Size = info.Length, WriteTicks = info.LastWriteTimeUtc.Ticks, Hash = hash };
        }
    }
}
