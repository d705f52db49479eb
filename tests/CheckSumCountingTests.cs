/*
 * The additive checksum over an inclusive index range.
 */
using Xunit;

namespace OblaLia.CommunicationClassLibrary.Tests
{
    public class CheckSumCountingTests
    {
        [Fact]
        public void SumsTheInclusiveRangeAndWraps()
        {
            byte[] data = { 9, 200, 100, 7, 9 };
            // Indices 1 to 3 inclusive: 200 + 100 + 7 = 307, which wraps modulo 256 to 51.
            Assert.Equal(51, CheckSumCounting.CountCheckSum(data, 1, 3));
            // A start above the end is an empty range, summing to 0.
            Assert.Equal(0, CheckSumCounting.CountCheckSum(data, 3, 2));
        }
    }
}
