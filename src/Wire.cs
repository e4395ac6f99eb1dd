/*
 * Defines the packet format: a 13-byte header of 4-byte magic, 1-byte kind and 8-byte tag, which
 * BinaryWriter writes little-endian, followed by a body that depends on the kind. Mimic states and
 * hunt rosters have matching writers and validating readers. The readers throw
 * InvalidDataException on out-of-range data.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BigWalk.Mimics;

/// <summary>
/// WriteState serializes this as two uints then five floats, StateSize (28) bytes in all.
/// </summary>
internal readonly record struct MimicState(uint Id, uint Model, Vector3 Position, float Yaw, float Bob);

/// Survivors and caught players as the host last sent them.
internal readonly record struct HuntRoster(bool RoundOver, uint[] Alive, uint[] Eliminated);

/// Packet kinds, sent as one byte after the magic.
internal enum Message : byte { Join, Welcome, State, Sample, Withdraw, Play, Stop }

internal static class Wire {
    private const uint Magic = 0x344D5742; // "BWM4"
    /// <summary>
    /// 4 + 1 + 8 bytes, the amount Write emits before the body.
    /// </summary>
    internal const int HeaderSize = 13;
    internal const int MaxMimics = 2;
    internal const int MaxPlayers = 12;
    internal const int StateSize = 28;

    internal static byte[] Write(Message kind, ulong tag, System.Action<BinaryWriter>? write = null) {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(Magic);
        writer.Write((byte)kind);
        writer.Write(tag);
        write?.Invoke(writer);
        return stream.ToArray();
    }

    internal static bool Read(BinaryReader reader, out Message kind, out ulong tag) {
        kind = Message.Join;
        tag = 0;
        // The length check comes first so the header reads cannot run past the end. A zero tag is
        // rejected as well.
        if (reader.BaseStream.Length < HeaderSize || reader.ReadUInt32() != Magic)
            return false;
        kind = (Message)reader.ReadByte();
        tag = reader.ReadUInt64();
        return tag != 0;
    }

    internal static int Remaining(BinaryReader reader) =>
        (int)(reader.BaseStream.Length - reader.BaseStream.Position);

    internal static void WriteState(BinaryWriter writer, MimicState state) {
        writer.Write(state.Id);
        writer.Write(state.Model);
        writer.Write(state.Position.x);
        writer.Write(state.Position.y);
        writer.Write(state.Position.z);
        writer.Write(state.Yaw);
        writer.Write(state.Bob);
    }

    internal static MimicState ReadState(BinaryReader reader) {
        var id = reader.ReadUInt32();
        var model = reader.ReadUInt32();
        var position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        var yaw = reader.ReadSingle();
        var bob = reader.ReadSingle();
        // Reject non-finite or extreme values before they reach the game.
        if (id == 0 || model == 0 || !float.IsFinite(position.sqrMagnitude)
                || position.sqrMagnitude > 1e12f || !float.IsFinite(yaw)
                || bob is < -1f or > 2f || !float.IsFinite(bob))
            throw new InvalidDataException("Invalid mimic state.");
        return new MimicState(id, model, position, yaw, bob);
    }

    internal static void WriteRoster(BinaryWriter writer, bool roundOver,
            IReadOnlyList<uint> alive, IReadOnlyCollection<uint> eliminated) {
        writer.Write(roundOver);
        // Counts are written as single bytes, the width ReadPlayers reads back.
        writer.Write((byte)alive.Count);
        foreach (var player in alive)
            writer.Write(player);
        writer.Write((byte)eliminated.Count);
        foreach (var player in eliminated)
            writer.Write(player);
    }

    internal static HuntRoster ReadRoster(BinaryReader reader) {
        var round = reader.ReadByte();
        if (round > 1)
            throw new InvalidDataException("Invalid hunt status.");
        // seen is shared by both lists, so a player cannot be both alive and eliminated. The
        // combined total is held to MaxPlayers even though each list alone may hold twelve.
        // Trailing bytes also fail. Example: two alive and one eliminated take 1 + 1 + 8 + 1 + 4 =
        // 15 bytes.
        var seen = new HashSet<uint>();
        var alive = ReadPlayers(reader, seen);
        var eliminated = ReadPlayers(reader, seen);
        if (seen.Count > MaxPlayers || Remaining(reader) != 0)
            throw new InvalidDataException("Invalid hunt roster.");
        return new HuntRoster(round == 1, alive, eliminated);
    }

    private static uint[] ReadPlayers(BinaryReader reader, HashSet<uint> seen) {
        var count = reader.ReadByte();
        if (count > MaxPlayers)
            throw new InvalidDataException("Too many players in hunt roster.");
        var result = new uint[count];
        for (var index = 0; index < count; index++) {
            var player = reader.ReadUInt32();
            // Zero is refused as a player id, as it is for the header tag and mimic ids.
            if (player == 0 || !seen.Add(player))
                throw new InvalidDataException("Duplicate or invalid hunt player.");
            result[index] = player;
        }
        return result;
    }
}
