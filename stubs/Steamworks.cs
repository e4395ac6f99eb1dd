// Stand-in for Steamworks (the Steam client's API): this game's own SteamID, and Steam's
// peer-to-peer messages between games on this machine. A send is one UDP datagram on the loopback
// address to the port of the receiver's SteamID, carrying the sender's SteamID and the channel.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Steamworks;

public enum EResult { k_EResultOK = 1, k_EResultNoConnection = 3, k_EResultLimitExceeded = 25 }

public static class Constants {
    public const int k_nSteamNetworkingSend_UnreliableNoDelay = 5;
    public const int k_nSteamNetworkingSend_ReliableNoNagle = 9;
    public const int k_nSteamNetworkingSend_AutoRestartBrokenSession = 32;
}

public struct CSteamID {
    public ulong m_SteamID;
    public CSteamID(ulong id) => m_SteamID = id;
}

public struct SteamNetworkingIdentity {
    private ulong _steamId;
    public void SetSteamID64(ulong steamId) => _steamId = steamId;
    public ulong GetSteamID64() => _steamId;
}

/// A received message in native memory, freed by Release.
[StructLayout(LayoutKind.Sequential)]
public struct SteamNetworkingMessage_t {
    public IntPtr m_pData;
    public int m_cbSize;
    public SteamNetworkingIdentity m_identityPeer;
    public int m_nChannel;

    public static SteamNetworkingMessage_t FromIntPtr(IntPtr message) => Marshal.PtrToStructure<SteamNetworkingMessage_t>(message);

    public static void Release(IntPtr message) {
        Marshal.FreeHGlobal(FromIntPtr(message).m_pData);
        Marshal.FreeHGlobal(message);
    }
}

public static class SteamUser {
    private static ulong _steamId;

    /// 0 until the host logs this game in with SetSteamID.
    public static CSteamID GetSteamID() => new(_steamId);
    public static void SetSteamID(ulong steamId) => _steamId = steamId;
}

public static class SteamNetworkingMessages {
    private const int HeaderSize = 12;
    private static UdpClient _socket;
    private static ulong _bound;
    // Peers that this game accepted or sent to; messages from anyone else are dropped.
    private static readonly HashSet<ulong> Peers = new();
    private static readonly Dictionary<int, Queue<(ulong, byte[])>> Inbox = new();

    /// Each SteamID listens on its own loopback port.
    private static int Port(ulong steamId) => 20000 + (int)(steamId % 10000);

    private static UdpClient Socket() {
        var self = SteamUser.GetSteamID().m_SteamID;
        if (_socket == null || _bound != self) {
            _socket?.Dispose();
            Peers.Clear();
            Inbox.Clear();
            _socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, Port(self)));
            _bound = self;
        }
        return _socket;
    }

    public static bool AcceptSessionWithUser(ref SteamNetworkingIdentity identity) {
        Peers.Add(identity.GetSteamID64());
        return true;
    }

    public static bool CloseChannelWithUser(ref SteamNetworkingIdentity identity, int channel) =>
        Peers.Remove(identity.GetSteamID64());

    public static EResult SendMessageToUser(ref SteamNetworkingIdentity identity, IntPtr data, uint size, int flags, int channel) {
        if (SteamUser.GetSteamID().m_SteamID == 0)
            return EResult.k_EResultNoConnection;
        if (size > 65507 - HeaderSize)
            return EResult.k_EResultLimitExceeded;
        var datagram = new byte[HeaderSize + size];
        BitConverter.TryWriteBytes(datagram, SteamUser.GetSteamID().m_SteamID);
        BitConverter.TryWriteBytes(datagram.AsSpan(8), channel);
        Marshal.Copy(data, datagram, HeaderSize, (int)size);
        var peer = identity.GetSteamID64();
        Socket().Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, Port(peer)));
        Peers.Add(peer);
        return EResult.k_EResultOK;
    }

    public static int ReceiveMessagesOnChannel(int channel, Il2CppStructArray<IntPtr> messages, int maxMessages) {
        if (SteamUser.GetSteamID().m_SteamID == 0)
            return 0;
        var socket = Socket();
        while (socket.Available > 0) {
            var from = new IPEndPoint(IPAddress.Any, 0);
            byte[] datagram;
            try {
                datagram = socket.Receive(ref from);
            } catch (SocketException) {
                // A send to a game that isn't running comes back as an error here; Steam drops it.
                continue;
            }
            if (datagram.Length < HeaderSize || !Peers.Contains(BitConverter.ToUInt64(datagram)))
                continue;
            var kind = BitConverter.ToInt32(datagram, 8);
            if (!Inbox.TryGetValue(kind, out var queue))
                Inbox[kind] = queue = new Queue<(ulong, byte[])>();
            queue.Enqueue((BitConverter.ToUInt64(datagram), datagram[HeaderSize..]));
        }
        var count = 0;
        for (; count < maxMessages && Inbox.TryGetValue(channel, out var waiting) && waiting.Count > 0; count++) {
            var (sender, payload) = waiting.Dequeue();
            var message = new SteamNetworkingMessage_t { m_cbSize = payload.Length, m_nChannel = channel, m_pData = Marshal.AllocHGlobal(payload.Length) };
            message.m_identityPeer.SetSteamID64(sender);
            Marshal.Copy(payload, 0, message.m_pData, payload.Length);
            messages[count] = Marshal.AllocHGlobal(Marshal.SizeOf<SteamNetworkingMessage_t>());
            Marshal.StructureToPtr(message, messages[count], false);
        }
        return count;
    }
}
