/*
 * Checks that valvaVel finds the port a SerialDevice registers, opens it, gets '*IDN?' echoed with
 * a newline and closes it; without the device its port is 'NoPort' and Open fails.
 */
using evdeNex;
using StandIns;
using Xunit;

public class SerialTests
{
    [Fact]
    public void FindsOpensWritesAndCloses()
    {
        using (SerialDevice device = new SerialDevice())
        {
            valvaVel usb = new valvaVel();
            Assert.Equal(device.PortName, usb.PortName);
            Assert.True(usb.Open());
            bool success;
            Assert.Equal("*IDN?\n", usb.Write("*IDN?", out success));
            Assert.True(success);
            Assert.True(usb.Close());
            Assert.False(usb.IsOpen);
        }
    }

    [Fact]
    public void WithoutItsRegistryEntryThereIsNoPort()
    {
        valvaVel usb = new valvaVel();
        Assert.Equal("NoPort", usb.PortName);
        Assert.False(usb.Open());
    }
}
