/*
 * Sends and receives length-prefixed UTF-8 strings over a stream. WriteString sends a four-byte
 * big-endian length before the bytes, while ReadString reads a two-byte length before its payload.
 */
using System.IO;
using System.Text;
namespace renderdll
{
    internal class StreamString
    {
        private Stream ioStream;
        private UTF8Encoding streamEncoding;
        public StreamString(Stream ioStream)
        {
            this.ioStream = ioStream;
            streamEncoding = new UTF8Encoding();
        }

        /// <summary>
        /// Reads a two-byte big-endian length, so it expects replies of at most 65535 bytes.
        /// </summary>
        public string ReadString()
        {
            // The high byte comes first. If the stream has ended, ReadByte returns -1 for both
            // bytes, so len becomes -257 and the array allocation below throws.
            int len = ioStream.ReadByte() * 256;

            len += ioStream.ReadByte();

            var inBuffer = new byte[len];

            int read = 0;
            int count;
            // Read may return fewer bytes than asked for, so this loops until len bytes arrive; if
            // the stream ends early, only the bytes read so far are decoded.
            while (read < len && (count = ioStream.Read(inBuffer, read, len - read)) > 0)
            {
                read += count;
            }

            return streamEncoding.GetString(inBuffer, 0, read);
        }
        public int WriteString(string outString)
        {

            byte[] outBuffer = streamEncoding.GetBytes(outString);

            int len = outBuffer.Length;

            // Each shift and mask takes out one byte, highest first; for example, a 300-byte
            // payload is prefixed with 0, 0, 1, 44.
            int high = len >> 24;

            ioStream.WriteByte((byte)high);

            len &= (1 << 24) - 1;

            high = len >> 16;

            ioStream.WriteByte((byte)high);

            len &= (1 << 16) - 1;

            high = len >> 8;

            ioStream.WriteByte((byte)high);

            high = len & ((1 << 8) - 1);

            ioStream.WriteByte((byte)high);

            ioStream.Write(outBuffer, 0, outBuffer.Length);

            ioStream.Flush();



            // The count covers the four prefix bytes as well as the payload.
            return outBuffer.Length + 4;
        }
    }
}
