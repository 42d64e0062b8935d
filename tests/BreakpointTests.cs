/*
 * Checks that PC breakpoints are found by address as their index in Z80.BreakPoints and that, once
 * the first is deleted, the second moves to index 0.
 */
using Xunit;

namespace LordeNo.Tests
{
    public class BreakpointTests
    {
        [Fact]
        public void AddressBreakpointIsFoundAndDeleted()
        {
            Z80.BreakPoints = new BreakPointDef[0];
            Z80.AddBreakpoint(new BreakPointDef { BreakPointType = 1, RegisterId = Z80.RegisterType.PC, ValueRangeFrom = 0x8000, ValueRangeTo = 0x8000, Device = 0 });
            Z80.AddBreakpoint(new BreakPointDef { BreakPointType = 1, RegisterId = Z80.RegisterType.PC, ValueRangeFrom = 0x9000, ValueRangeTo = 0x9000, Device = 0 });

            Assert.Equal(1, Z80.CheckBreakpoint(0x9000, 1));
            // Device 2 differs from the Device 0 that both breakpoints were added with, so nothing
            // is removed.
            Assert.False(Z80.DeleteBreakpointByAdress(0x8000, 2));
            Assert.True(Z80.DeleteBreakpointByAdress(0x8000, 0));
            Assert.Equal(-1, Z80.CheckBreakpoint(0x8000, 1));
            Assert.Equal(0, Z80.CheckBreakpoint(0x9000, 1));
        }
    }
}
