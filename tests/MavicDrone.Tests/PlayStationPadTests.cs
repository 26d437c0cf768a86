using MavicDrone.Input;
using Xunit;

namespace MavicDrone.Tests
{
    public class PlayStationPadTests
    {
        [Fact]
        public void DualShock4AndDualSenseReportsOverUsbAndBluetooth()
        {
            // DualShock 4 over USB: sticks, hat (2 = right) with Cross, L1 + Options + R3, touchpad click, triggers.
            var ds4 = new byte[64];
            ds4[0] = 0x01; ds4[1] = 255; ds4[2] = 0; ds4[3] = 128; ds4[4] = 255;
            ds4[5] = 0x02 | 0x20; ds4[6] = 0x01 | 0x20 | 0x80; ds4[7] = 0x02; ds4[8] = 255; ds4[9] = 0;
            Assert.True(PlayStationPad.Parse(ds4, 64, false, out var s));
            Assert.Equal(1f, s.LX, 2); Assert.Equal(1f, s.LY, 2);        // stick up reads +1
            Assert.Equal(0f, s.RX, 1); Assert.Equal(-1f, s.RY, 2);
            Assert.True(s.Right && !s.Up && !s.Down && s.Cross && !s.Square);
            Assert.True(s.L1 && !s.R1 && s.Options && s.R3 && !s.L3 && s.Touchpad);
            Assert.Equal(1f, s.L2, 2); Assert.Equal(0f, s.R2, 2);

            // DualSense over Bluetooth (0x31): the same fields one byte later, triggers before the buttons.
            var ds = new byte[78];
            ds[0] = 0x31; ds[2] = 0; ds[3] = 128; ds[4] = 128; ds[5] = 128; ds[6] = 0; ds[7] = 200;
            ds[9] = 0x07 | 0x80; ds[10] = 0x02; ds[11] = 0x00;
            Assert.True(PlayStationPad.Parse(ds, 78, true, out s));
            Assert.Equal(-1f, s.LX, 2);
            Assert.Equal(200 / 255f, s.R2, 3);
            Assert.True(s.Up && s.Left && s.Triangle && s.R1 && !s.Touchpad);

            // DualSense over Bluetooth before its feature report 0x05 is read: a short 0x01 in the
            // DualShock 4's order. Triangle, d-pad left, R1 and Options.
            var shortDs = new byte[] { 0x01, 128, 128, 128, 128, 0x06 | 0x80, 0x02 | 0x20, 0, 0, 0 };
            Assert.True(PlayStationPad.Parse(shortDs, 10, true, out s));
            Assert.True(s.Triangle && s.Left && !s.Up && s.R1 && s.Options && !s.L1 && !s.L3 && !s.R3 && !s.Circle);

            // A report of another kind, or one cut short, is not read.
            Assert.False(PlayStationPad.Parse(new byte[] { 0x05, 1, 2 }, 3, false, out _));
            Assert.False(PlayStationPad.Parse(ds4, 6, false, out _));
        }
    }
}
