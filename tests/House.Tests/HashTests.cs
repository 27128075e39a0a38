using System.IO;
using HouseCommon;
using Xunit;

namespace House.Tests
{
    public class HashTests
    {
        [Fact]
        public void StreamDigestEqualsFileDigest()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "abc");
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", MD5Helper.EncodeFile(path));
            Assert.Equal(MD5Helper.EncodeFile(path), MD5Helper.Encode(new FileStream(path, FileMode.Open, FileAccess.Read)));
            File.Delete(path);
        }
    }
}
