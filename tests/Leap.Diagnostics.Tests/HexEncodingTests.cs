/*
 * Checks that HexEncoding writes each byte as two upper-case hex digits, so 0xA5 becomes "A5", and
 * that ToByteArray reverses this.
 */
using Leap.Diagnostics.Utilities;
using Xunit;

namespace Leap.Diagnostics.Tests
{
    public class HexEncodingTests
    {
        [Fact]
        public void RoundTripsBytesThroughUpperCaseHex()
        {
            byte[] bytes = { 0x00, 0x0F, 0xA5, 0xFF };

            string hex = HexEncoding.ToString(bytes);

            Assert.Equal("000FA5FF", hex);
            Assert.Equal(bytes, HexEncoding.ToByteArray(hex));
        }
    }
}
