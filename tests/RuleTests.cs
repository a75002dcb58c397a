namespace RaftResourceMultiplier.Tests;

using System.Runtime.InteropServices;
using Xunit;

/// <summary>The rules that need no game type, run in-process.</summary>
public class RuleTests
{
    [Fact]
    public void FractionalAmountsCarryTheLostFractionPerKey()
    {
        FractionalAmounts<string> amounts = new FractionalAmounts<string>();
        Assert.Equal(1, amounts.Scale("Plank", 1, 150));
        Assert.Equal(1, amounts.Scale("Rope", 1, 150));
        // 100% and non-positive amounts pass through and keep the carry.
        Assert.Equal(5, amounts.Scale("Plank", 5, 100));
        Assert.Equal(-3, amounts.Scale("Plank", -3, 150));
        Assert.Equal(2, amounts.Scale("Plank", 1, 150));
        Assert.Equal(1, amounts.Scale("Plank", 1, 150));
        amounts.Clear();
        Assert.Equal(0, amounts.Scale("Plank", 1, 50));
    }

    [Fact]
    public void SettingsPacketRoundTripsAndRejectsOthers()
    {
        byte[] packet = SettingsPacket.Create(150, 500);
        Assert.True(Read(packet, packet.Length, out int flotsam, out int harvest));
        Assert.Equal((150, 500), (flotsam, harvest));
        Assert.False(Read(packet, packet.Length - 1, out _, out _));
        packet[3] ^= 1;
        Assert.False(Read(packet, packet.Length, out flotsam, out _));
        Assert.Equal(0, flotsam);
        Assert.False(SettingsPacket.TryRead(System.IntPtr.Zero, (uint)packet.Length, out _, out _));
    }

    private static bool Read(byte[] packet, int size, out int flotsam, out int harvest)
    {
        GCHandle pinned = GCHandle.Alloc(packet, GCHandleType.Pinned);
        try
        {
            return SettingsPacket.TryRead(pinned.AddrOfPinnedObject(), (uint)size, out flotsam, out harvest);
        }
        finally
        {
            pinned.Free();
        }
    }
}
