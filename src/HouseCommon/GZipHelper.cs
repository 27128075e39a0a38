/*
 * Converts text and files to and from gzip. Strings are encoded as UTF-8, compressed and returned
 * as Base64, and decompression reverses those steps. Both string methods return an empty string
 * for empty input or on any error. The file methods throw when the source is missing and write the
 * whole result to a created or overwritten destination. Both decompress methods size their output
 * from the last four bytes of the gzip data, where the format stores the uncompressed length.
 */
using System.IO;
using System.IO.Compression;
using System;
using System.Text;
namespace HouseCommon
{
    public class GZipHelper
    {
        /// <summary>默认 UTF-8 编码进行字符串压缩</summary>
        public static string CompressString(string input)
        {
            // Null and empty input both return an empty string before any stream is created.
            if (string.IsNullOrEmpty(input))
                return string.Empty;

            string zipStr = string.Empty;
            MemoryStream ms = null;
            GZipStream gz = null;
            try
            {
                byte[] bytesSource = encode.GetBytes(input);
                ms = new MemoryStream();
                // leaveOpen is true and the using block disposes gz before ToArray, so the gzip
                // trailer is already in ms when its bytes are read.
                using (gz = new GZipStream(ms, CompressionMode.Compress, true))
                {
                    gz.Write(bytesSource, 0, bytesSource.Length);
                }
                byte[] bytesZip = ms.ToArray();
                zipStr = Convert.ToBase64String(bytesZip);
            }
            catch
            {
            }
            finally
            {
                if (ms != null)
                {
                    ms.Dispose();
                }
                if (gz != null)
                {
                    gz.Dispose();
                }
            }
            return zipStr;
        }

        /// <summary>UTF-8 编码的字符串解压</summary>
        /// <param name="base64String">已压缩的字符串</param>
        public static string DecompressString(string base64String)
        {
            if (string.IsNullOrEmpty(base64String))
                return string.Empty;

            string unZipStr = string.Empty;

            try
            {
                // Invalid Base64, or fewer than four bytes, throws and so returns an empty string
                // through the catch.
                byte[] bytesZip = Convert.FromBase64String(base64String);
                // Reads the last four bytes with the machine's byte order. On a little-endian
                // machine a compressed "abc" ends in 03 00 00 00, which gives 3.
                int unZipCount = BitConverter.ToInt32(new byte[]{bytesZip[bytesZip.Length - 4],bytesZip[bytesZip.Length - 3],
                                                                    bytesZip[bytesZip.Length - 2],bytesZip[bytesZip.Length - 1] }, 0);
                using (MemoryStream ms = new MemoryStream(bytesZip, 0, bytesZip.Length))
                {
                    using (Stream gz = new GZipStream(ms, CompressionMode.Decompress))
                    {
                        byte[] bytesUnZip = new byte[unZipCount];
                        int offset = 0;
                        int bytesRead;
                        // Read can return fewer bytes than requested, so the loop runs until the
                        // buffer is full or the stream ends. A shorter stream leaves trailing zero
                        // bytes, and those are decoded too.
                        while (offset < unZipCount && (bytesRead = gz.Read(bytesUnZip, offset, unZipCount - offset)) > 0)
                        {
                            offset += bytesRead;
                        }
                        unZipStr = encode.GetString(bytesUnZip);
                    }
                }
            }
            catch
            {
            }
            return unZipStr;
        }

        /// <summary>压缩文件</summary>
        public static void CompressFile(string sourceFile, string destinationFile)
        {
            // A missing source throws before any destination file is created or overwritten.
            if (!File.Exists(sourceFile))
                throw new FileNotFoundException();

            byte[] bytesSource = null;
            FileStream fs = null;
            FileStream destinationFS = null;
            GZipStream gz = null;
            try
            {
                fs = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read);

                // The whole file is loaded at once. A single Read that returns fewer bytes than
                // the file length throws ApplicationException.
                bytesSource = new byte[fs.Length];
                int readSize = fs.Read(bytesSource, 0, bytesSource.Length);
                if (readSize != bytesSource.Length)
                {
                    throw new ApplicationException();
                }

                // FileMode.Create overwrites an existing destination.
                destinationFS = new FileStream(destinationFile, FileMode.Create, FileAccess.Write);
                gz = new GZipStream(destinationFS, CompressionMode.Compress, true);
                gz.Write(bytesSource, 0, bytesSource.Length);
            }
            finally
            {
                // Close order matters: gz was opened with leaveOpen and must close before
                // destinationFS, so its buffered data and trailer reach the file.
                if (fs != null)
                    fs.Close();
                if (gz != null)
                    gz.Close();
                if (destinationFS != null)
                    destinationFS.Close();
            }
        }

        /// <summary>解压文件</summary>
        public static void DecompressFile(string sourceFile, string destinationFile)
        {
            if (!File.Exists(sourceFile))
                throw new FileNotFoundException();

            FileStream sourceFileStream = null;
            FileStream destFileStream = null;
            GZipStream decompressStream = null;

            byte[] quartetBuffer = null;
            try
            {
                sourceFileStream = new FileStream(sourceFile, FileMode.Open);
                decompressStream = new GZipStream(sourceFileStream, CompressionMode.Decompress, true);
                quartetBuffer = new byte[4];
                // Reads the stored length from the last four bytes, then rewinds to 0 so
                // decompression starts at the gzip header.
                int position = (int)sourceFileStream.Length - 4;
                sourceFileStream.Position = position;
                sourceFileStream.Read(quartetBuffer, 0, 4);
                sourceFileStream.Position = 0;
                int checkLength = BitConverter.ToInt32(quartetBuffer, 0);
                // The extra 100 bytes leave room for the fixed 100-byte Read requests. With a
                // length of 250, reads land at offsets 0, 100 and 200, the last returning 50. The
                // final request at offset 250 targets indexes 250 to 349, which fit, and returns
                // 0.
                byte[] bytes = new byte[checkLength + 100];
                int offset = 0;
                int totalLength = 0;
                while (true)
                {
                    int bytesRead = decompressStream.Read(bytes, offset, 100);
                    if (bytesRead == 0)
                    {
                        break;
                    }
                    offset += bytesRead;
                    totalLength += bytesRead;
                }
                destFileStream = new FileStream(destinationFile, FileMode.Create);
                // Only the bytes actually read are written, not the padded buffer.
                destFileStream.Write(bytes, 0, totalLength);
                destFileStream.Flush();
            }
            finally
            {
                if (sourceFileStream != null)
                    sourceFileStream.Close();
                if (decompressStream != null)
                    decompressStream.Close();
                if (destFileStream != null)
                    destFileStream.Close();
            }
        }


        /// <summary>
        /// Encoding shared by both string methods.
        /// </summary>
        static Encoding encode = Encoding.UTF8;

    }
}
