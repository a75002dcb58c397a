// Stand-in for the PlayFab Party members that src/ and the game stand-in call; no network.
namespace PlayFab.Party;

using System;
using System.Collections.Generic;

public enum DeliveryOption { Guaranteed }

public enum PlayFabMultiplayerManagerState { NotConnected, ConnectedToNetwork }

public sealed class PlayFabEntityKey
{
    public string Id;
}

public sealed class PlayFabPlayer
{
    public PlayFabPlayer(string id) => EntityKey = new PlayFabEntityKey { Id = id };

    public PlayFabEntityKey EntityKey { get; }
}

public sealed class PlayFabMultiplayerManager
{
    private static readonly PlayFabMultiplayerManager Instance = new PlayFabMultiplayerManager();

    public static PlayFabMultiplayerManager Get() => Instance;

    public PlayFabMultiplayerManagerState State { get; set; }

    public List<PlayFabPlayer> RemotePlayers { get; } = new List<PlayFabPlayer>();

    // Hands the packet to each recipient, which here means printing it as `send TO HEX`.
    public void SendDataMessage(byte[] buffer, IEnumerable<PlayFabPlayer> recipients, DeliveryOption deliveryOption)
    {
        foreach (PlayFabPlayer player in recipients) Console.WriteLine($"send {player.EntityKey.Id} {BitConverter.ToString(buffer)}");
    }
}
