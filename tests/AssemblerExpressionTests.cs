/*
 * Checks that DecodeNN reads hex and binary notations, [H] and [L] byte selectors, arithmetic and
 * negatives.
 */
using Xunit;

namespace LordeNo.Tests
{
    public class AssemblerExpressionTests
    {
        [Theory]
        [InlineData("#1F", 0x1f)]
        [InlineData("$1F", 0x1f)]
        [InlineData("0x1F", 0x1f)]
        [InlineData("1FH", 0x1f)]
        [InlineData("101B", 5)]
        [InlineData("%101", 5)]
        [InlineData("0b101", 5)]
        [InlineData("[H]#1234", 0x12)]
        [InlineData("[L]#1234", 0x34)]
        [InlineData("2*3+#10", 22)]
        [InlineData("-128", -128)]
        public void DecodeNNReadsNumberForms(string text, int value)
        {
            // 2*3+#10 gives 6 + 16 = 22, so multiplication binds first.
            Assert.Equal(value, LnxCompiler.DecodeNN(text, -1, ""));
        }
    }
}
