/*
 * Stream helpers that copy a stream's remaining bytes into a MemoryStream or into a byte array.
 */
namespace DalviZa.Common.UploadFile.Extensions;

public static class FileExtensions
{
        public static MemoryStream ToMemoryStream(this Stream instream)
        {
                // Copying starts at the source's current position and uses 4 KB chunks, consuming
                // the source. The returned stream is left at its end, so callers must rewind it
                // before reading.
                var outStream = new MemoryStream();
                const int bufferLen = 4096;
                var buffer = new byte[bufferLen];
                int count;
                while ((count = instream.Read(buffer, 0, bufferLen)) > 0)
                {
                        outStream.Write(buffer, 0, count);
                }
                return outStream;
        }

        public static Byte[] ToBytes(this Stream stream)
        {
                // ToBytes relies on Length, so it needs a seekable stream. It reads from the
                // current position and then rewinds the source to zero.
                Byte[] bytes = new Byte[stream.Length];
                stream.ReadAtLeast(bytes, bytes.Length, throwOnEndOfStream: false);
                stream.Seek(0, SeekOrigin.Begin);
                return bytes;
        }
}
