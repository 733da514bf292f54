using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MelreTix
{
    /// <summary>
    /// Remembers each client file's CRC32 with its size and last write time
    /// (.launcher-checksums in the client folder), so unchanged files are not
    /// read again on the next run. One line a file: path, size, time, checksum.
    /// </summary>
    internal class ChecksumCache
    {
        private readonly string path;
        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();

        private struct Entry
        {
            public long Size;
            public long Ticks;
            public string Checksum;
        }

        /// <summary>Loads the remembered checksums; a missing or unreadable file starts empty.</summary>
        public ChecksumCache(string path)
        {
            this.path = path;
            try
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] parts = line.Split('\t');
                    long size, ticks;
                    if (parts.Length == 4 && long.TryParse(parts[1], out size) && long.TryParse(parts[2], out ticks))
                    {
                        entries[parts[0]] = new Entry { Size = size, Ticks = ticks, Checksum = parts[3] };
                    }
                }
            }
            catch { /* no cache yet: every file is read once */ }
        }

        /// <summary>
        /// The file's checksum as Crc32.Format writes it, or null when it doesn't
        /// exist. Read from disk only when its size or write time changed.
        /// </summary>
        public string Get(string relative, string local)
        {
            var file = new FileInfo(local);
            if (!file.Exists)
            {
                return null;
            }
            Entry entry;
            lock (entries)
            {
                if (entries.TryGetValue(relative, out entry)
                    && entry.Size == file.Length && entry.Ticks == file.LastWriteTimeUtc.Ticks)
                {
                    return entry.Checksum;
                }
            }
            uint crc = uint.MaxValue;
            using (var input = file.OpenRead())
            {
                var buffer = new byte[64 * 1024];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    crc = Crc32.Update(crc, buffer, read);
                }
            }
            string checksum = Crc32.Format(crc);
            Set(relative, local, checksum);
            return checksum;
        }

        /// <summary>Remembers a file's checksum with its current size and time; safe from any thread.</summary>
        public void Set(string relative, string local, string checksum)
        {
            var file = new FileInfo(local);
            lock (entries)
            {
                entries[relative] = new Entry
                {
                    Size = file.Length, Ticks = file.LastWriteTimeUtc.Ticks, Checksum = checksum
                };
            }
        }

        /// <summary>Writes the remembered checksums to the cache file.</summary>
        public void Save()
        {
            var text = new StringBuilder();
            lock (entries)
            {
                foreach (KeyValuePair<string, Entry> entry in entries)
                {
                    text.Append(entry.Key).Append('\t').Append(entry.Value.Size).Append('\t')
                        .Append(entry.Value.Ticks).Append('\t').Append(entry.Value.Checksum).Append('\n');
                }
            }
            File.WriteAllText(path, text.ToString());
        }
    }
}
