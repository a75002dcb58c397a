/*
 * Exercises the carry arithmetic and the settings-packet check directly in the test process.
 */
namespace RaftResourceMultiplier.Tests;

using System;
using System.Runtime.InteropServices;
using Xunit;

// The rules that need no game type, in-process.
public class RuleTests
{
    [Fact]
    public void FractionalAmountsCarryPerKeyAndPassTheRestThrough()
    {
        FractionalAmounts<string> amounts = new FractionalAmounts<string>();
        // Plank 1 at 150 gives 1 and carries a half, and Rope keeps a carry of its own. Plank -3
        // and Plank 5 at 100 pass unchanged without touching the carry, so the last Plank 1 gives
        // 1.5 + 0.5 = 2.
        Assert.Equal(new[] { 1, 1, -3, 5, 2 }, new[]
        {
            amounts.Scale("Plank", 1, 150), amounts.Scale("Rope", 1, 150), amounts.Scale("Plank", -3, 150), amounts.Scale("Plank", 5, 100), amounts.Scale("Plank", 1, 150),
        });
    }

    [Fact]
    public void SettingsPacketNeedsItsSizeAndHeader()
    {
        byte[] packet = SettingsPacket.Create(150, 500);
        GCHandle pinned = GCHandle.Alloc(packet, GCHandleType.Pinned);
        // Fifteen bytes read, fourteen fail, and zeroing the fourth byte breaks the header.
        Assert.True(SettingsPacket.TryRead(pinned.AddrOfPinnedObject(), 15, out _, out _));
        Assert.False(SettingsPacket.TryRead(pinned.AddrOfPinnedObject(), 14, out _, out _));
        packet[3] = 0;
        Assert.False(SettingsPacket.TryRead(pinned.AddrOfPinnedObject(), 15, out _, out _));
        pinned.Free();
    }
}
