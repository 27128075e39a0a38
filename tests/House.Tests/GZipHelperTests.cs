/*
 * Checks GZipHelper's string and file round trips and what it does with empty, null, non-gzip and
 * missing input. String results are Base64 text of the compressed bytes, as the test for non-gzip
 * data shows by feeding Base64 of plain text.
 */
using System;
using System.IO;
using System.Text;
using HouseCommon;
using Xunit;

namespace House.Tests
{
    public class GZipHelperTests
    {
        [Fact]
        public void StringsRoundTrip()
        {
            string text = "广州天河珠江新城，两室一厅，南北通透";
            string zipped = GZipHelper.CompressString(text);
            Assert.Equal(text, GZipHelper.DecompressString(zipped));
            // Empty text compresses to an empty string, not to the Base64 of an empty gzip stream.
            Assert.Equal(string.Empty, GZipHelper.CompressString(string.Empty));
            Assert.Equal(string.Empty, GZipHelper.DecompressString(null));
            // Valid Base64 that is not gzip gives an empty string rather than an exception.
            Assert.Equal(string.Empty, GZipHelper.DecompressString(Convert.ToBase64String(Encoding.UTF8.GetBytes("not gzip at all"))));
        }

        [Fact]
        public void FilesRoundTrip()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            byte[] data = new byte[5000];
            // A fixed seed gives the same 5000 bytes on every run, and random data hardly
            // compresses, so the round trip has real work to do.
            new Random(7).NextBytes(data);
            string source = Path.Combine(dir, "source.bin");
            File.WriteAllBytes(source, data);

            GZipHelper.CompressFile(source, Path.Combine(dir, "source.gz"));
            GZipHelper.DecompressFile(Path.Combine(dir, "source.gz"), Path.Combine(dir, "back.bin"));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "back.bin")));

            // A missing source file throws FileNotFoundException for both compressing and
            // decompressing.
            Assert.Throws<FileNotFoundException>(() => GZipHelper.CompressFile(Path.Combine(dir, "missing"), Path.Combine(dir, "x.gz")));
            Assert.Throws<FileNotFoundException>(() => GZipHelper.DecompressFile(Path.Combine(dir, "missing.gz"), Path.Combine(dir, "x")));
            Directory.Delete(dir, true);
        }
    }
}
