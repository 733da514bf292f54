/*
 * Checks the CRC-32 helper, the checksum cache and MainForm's manifest path mapping by calling
 * them directly or through reflection, with no server involved.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Xunit;

namespace MelreTix.Tests
{
    /// <summary>The rules the download jobs rest on: CRC-32, the checksum cache, manifest paths.</summary>
    public class RulesTests
    {
        [Fact]
        public void Crc32MatchesTheCheckValueAcrossBlocks()
        {
            byte[] data = Encoding.ASCII.GetBytes("123456789");
            // The CRC starts from uint.MaxValue, and "123456789" must format as cbf43926, the
            // standard CRC-32 check value.
            Assert.Equal("cbf43926", Crc32.Format(Crc32.Update(uint.MaxValue, data, data.Length)));

            // fed in blocks, with stale bytes past the count, as DownloadFile feeds it
            var block = new byte[8];
            Array.Copy(data, block, 4);
            // The 8-byte buffer still holds first-block bytes beyond the count of 5, so Update
            // must read only count bytes, and chaining the two partial results must match the
            // one-shot value.
            uint crc = Crc32.Update(uint.MaxValue, block, 4);
            Array.Copy(data, 4, block, 0, 5);
            crc = Crc32.Update(crc, block, 5);
            Assert.Equal("cbf43926", Crc32.Format(crc));
        }

        [Fact]
        public void ChecksumCacheRemembersBySizeAndWriteTime()
        {
            // A random temporary folder keeps the cache file apart, and finally deletes it.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            try
            {
                string cachePath = Path.Combine(dir, ".launcher-checksums");
                string file = Path.Combine(dir, "a.dat");
                var cache = new ChecksumCache(cachePath);
                // A file that does not exist yet gives null instead of a checksum.
                Assert.Null(cache.Get("a.dat", file));

                File.WriteAllText(file, "123456789");
                var time = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                File.SetLastWriteTimeUtc(file, time);
                Assert.Equal("cbf43926", cache.Get("a.dat", file));

                // same size and time: the remembered value, the file is not read
                File.WriteAllText(file, "abcdefghi");
                // The new content has the same length and the write time is reset, so size and
                // time are unchanged, and a result of cbf43926 shows the file was not read again.
                File.SetLastWriteTimeUtc(file, time);
                Assert.Equal("cbf43926", cache.Get("a.dat", file));

                cache.Save();
                // After Save, a fresh cache loaded from the file still knows the entry.
                Assert.Equal("cbf43926", new ChecksumCache(cachePath).Get("a.dat", file));

                // changed write time: read again
                File.SetLastWriteTimeUtc(file, time.AddMinutes(1));
                // One minute later misses the cache, so the checksum is computed from the new
                // content.
                Assert.Equal("8da988af", new ChecksumCache(cachePath).Get("a.dat", file));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ManifestPathsMustStayInTheClientFolder()
        {
            using (var form = new MainForm())
            {
                MethodInfo localPath = typeof(MainForm).GetMethod("LocalPath", BindingFlags.Instance | BindingFlags.NonPublic);
                // A manifest path with forward slashes becomes a path with platform separators
                // under the client folder.
                string inside = (string)localPath.Invoke(form, new object[] { "data/things.dat" });
                Assert.EndsWith(Path.Combine("data", "things.dat"), inside);
                // A path that climbs out with .. is refused, with "Caminho inválido" in the
                // message.
                var refused = Assert.Throws<TargetInvocationException>(
                    () => localPath.Invoke(form, new object[] { "../outside.dat" }));
                Assert.Contains("Caminho inválido", refused.InnerException.Message);
            }
        }
    }
}
