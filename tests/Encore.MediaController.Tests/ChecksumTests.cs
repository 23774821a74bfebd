/*
 * Checks both CRCs on the common check string "123456789", read from offset 2 so the leading bytes
 * are skipped, against their well-known check values.
 */
using System.Collections.Generic;
using System.Text;
using Encore.MediaController.Common;
using Xunit;

namespace Encore.MediaController.Tests
{
    public class ChecksumTests
    {
        [Fact]
        public void CrcsGiveTheirCheckValues()
        {
            List<byte> data = new List<byte>(Encoding.ASCII.GetBytes("xx123456789"));
            Assert.Equal(0x29B1, Checksum.ComputeCRC(data, 2, 9));
            Assert.Equal(0xCBF43926u, Crc32.ComputeCRC(data, 2, 9));
        }
    }
}
