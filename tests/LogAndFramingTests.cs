/*
 * Checks that ELog writes timestamped lines and that StreamString.WriteString puts a length before
 * the text.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace renderdll
{
    /// <summary>
    /// Sharing the collection name with the other classes keeps xUnit from running their tests in
    /// parallel.
    /// </summary>
    [Collection("renderdll")]
    public class LogAndFramingTests
    {
        [Fact]
        public void WriteAppendsTimestampedUtf16LinesToTheMonthsFile()
        {
            // The same path ELog builds; under Linux it is one file name in the working folder.
            string path = @"C:\" + string.Format(@"\{0:yyyy}\{0:MM}\max_plugins.txt", DateTime.Now);
            File.Delete(path);

            ELog.Write("first");
            ELog.Write("second");

            // Encoding.Unicode is UTF-16 little-endian; a byte-order mark is stripped if present.
            string text = Encoding.Unicode.GetString(File.ReadAllBytes(path)).TrimStart('\uFEFF');
            // Matches a "yyyy/MM/dd HH:mm:ss " stamp.
            string line = @"\d{4}/\d{2}/\d{2} \d{2}:\d{2}:\d{2} ";
            string nl = Regex.Escape(Environment.NewLine);
            // The anchors mean the file holds exactly these two lines, each ending in a newline.
            Assert.Matches("^" + line + "first" + nl + line + "second" + nl + "$", text);
        }

        [Fact]
        public void WriteStringPrefixesAFourByteBigEndianLength()
        {
            var stream = new MemoryStream();
            int count = new StreamString(stream).WriteString(new string('a', 300));

            byte[] written = stream.ToArray();
            Assert.Equal(304, count);
            Assert.Equal(304, written.Length);
            // 300 is 0x12C, so big-endian it is 0, 0, 1, 0x2C; the returned count of 304 includes
            // these four bytes.
            Assert.Equal(new byte[] { 0, 0, 1, 0x2C }, new[] { written[0], written[1], written[2], written[3] });
            Assert.All(new ArraySegment<byte>(written, 4, 300), b => Assert.Equal((byte)'a', b));
        }
    }
}
