/*
 * Wraps Steam networking messages on one fixed channel. Static helpers accept, close and send for
 * a peer given by 64-bit Steam ID. An instance drains incoming messages, filters each one through
 * a caller's check, and hands a managed copy to a callback.
 */
using System.Runtime.InteropServices;
using Steamworks;

namespace BigWalk.Mimics;

/// Steam's peer-to-peer messages on a channel of our own. Outgoing buffers are pinned for the
/// native call.
internal sealed class SteamChannel {
    private const int Channel = 21974;
    private const int MaxPacket = 48_017;

    internal static void Accept(ulong player) {
        var identity = new SteamNetworkingIdentity();
        identity.SetSteamID64(player);
        SteamNetworkingMessages.AcceptSessionWithUser(ref identity);
    }

    internal static void Close(ulong player) {
        var identity = new SteamNetworkingIdentity();
        identity.SetSteamID64(player);
        SteamNetworkingMessages.CloseChannelWithUser(ref identity, Channel);
    }

    internal static bool Send(ulong player, byte[] payload, bool reliable) {
        var identity = new SteamNetworkingIdentity();
        identity.SetSteamID64(player);
        // Pinning keeps the garbage collector from moving the array while the native send reads
        // its address. The handle is freed in finally even if the send throws.
        var pin = GCHandle.Alloc(payload, GCHandleType.Pinned);
        try {
            var flags = reliable
                ? Constants.k_nSteamNetworkingSend_ReliableNoNagle
                : Constants.k_nSteamNetworkingSend_UnreliableNoDelay;
            // Let a broken session restart instead of failing the send.
            flags |= Constants.k_nSteamNetworkingSend_AutoRestartBrokenSession;
            // Only k_EResultOK counts as success; any other result returns false.
            return SteamNetworkingMessages.SendMessageToUser(ref identity, pin.AddrOfPinnedObject(),
                (uint)payload.Length, flags, Channel) == EResult.k_EResultOK;
        } finally {
            pin.Free();
        }
    }

    private readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<System.IntPtr> _incoming = new(16);

    internal void Read(System.Func<ulong, bool> allowed, System.Action<ulong, byte[]> receive) {
        // The 16-slot pointer array caps one call at 16 messages.
        var count = SteamNetworkingMessages.ReceiveMessagesOnChannel(Channel, _incoming, _incoming.Length);
        for (var index = 0; index < count; index++) {
            var ptr = _incoming[index];
            try {
                var message = SteamNetworkingMessage_t.FromIntPtr(ptr);
                var player = message.m_identityPeer.GetSteamID64();
                // A rejected message leaves through continue, which still runs the finally block,
                // so it is released too. Sizes below the header or above MaxPacket are dropped
                // before any copy.
                if (!allowed(player) || message.m_cbSize < Wire.HeaderSize || message.m_cbSize > MaxPacket)
                    continue;
                var bytes = new byte[message.m_cbSize];
                // The payload is copied into a managed array because the native buffer is released
                // in finally.
                Marshal.Copy(message.m_pData, bytes, 0, bytes.Length);
                receive(player, bytes);
            } finally {
                SteamNetworkingMessage_t.Release(ptr);
            }
        }
    }
}
