/*
 * Checks the packet format, the catch timer, split detection, and the movement and voice memories
 * by calling them directly with fixed values, with no game running. The Wire tests write packets
 * with Wire.Write and read them back, expecting false from Read for a bad header and
 * InvalidDataException from the body readers for bad content.
 */
using UnityEngine;

namespace BigWalk.Mimics.Tests;

/// The rules that the jobs rest on, without a frame loop.
public class RulesTests {
    private static BinaryReader Reader(byte[] bytes) => new(new MemoryStream(bytes));

    /// <summary>
    /// Writes a State packet tagged 9 around the given body and reads past its header, so the
    /// returned reader stands at the first body byte for ReadState or ReadRoster.
    /// </summary>
    private static BinaryReader Packet(Action<BinaryWriter> write) {
        var reader = Reader(Wire.Write(Message.State, 9, write));
        Assert.True(Wire.Read(reader, out _, out _));
        return reader;
    }

    [Fact]
    public void WirePacketsRoundTrip() {
        var state = new MimicState(3, 4, new Vector3(1.5f, 0, -2), 270f, 0.05f);
        var reader = Reader(Wire.Write(Message.Play, 77, writer => {
            Wire.WriteState(writer, state);
            Wire.WriteRoster(writer, true, [4], [5, 6]);
        }));
        Assert.True(Wire.Read(reader, out var kind, out var tag));
        Assert.Equal((Message.Play, 77UL), (kind, tag));
        // After the header come one state and 15 bytes of roster, which holds one alive ID and two
        // eliminated ones.
        Assert.Equal(Wire.StateSize + 15, Wire.Remaining(reader));
        Assert.Equal(state, Wire.ReadState(reader));
        var roster = Wire.ReadRoster(reader);
        Assert.True(roster.RoundOver);
        Assert.Equal([4u], roster.Alive);
        Assert.Equal([5u, 6u], roster.Eliminated);
    }

    [Fact]
    public void WireRejectsShortForeignAndUntaggedHeaders() {
        var packet = Wire.Write(Message.Join, 5);
        // Twelve bytes are too short for a header, a first byte with one bit flipped is refused,
        // and so is a tag of zero.
        Assert.False(Wire.Read(Reader(packet[..12]), out _, out _));
        var foreign = (byte[])packet.Clone();
        foreign[0] ^= 1;
        Assert.False(Wire.Read(Reader(foreign), out _, out _));
        Assert.False(Wire.Read(Reader(Wire.Write(Message.Join, 0)), out _, out _));
    }

    [Fact]
    public void WireRejectsBadStates() {
        // Each state differs from a valid one in a single value: a zero first field, a NaN
        // position, an infinite angle, or a last field of 3.
        foreach (var state in new[] {
            new MimicState(0, 4, Vector3.zero, 0, 0), new MimicState(1, 4, new Vector3(float.NaN, 0, 0), 0, 0),
            new MimicState(1, 4, Vector3.zero, float.PositiveInfinity, 0), new MimicState(1, 4, Vector3.zero, 0, 3),
        })
            Assert.Throws<InvalidDataException>(() => Wire.ReadState(Packet(writer => Wire.WriteState(writer, state))));
    }

    [Fact]
    public void WireRejectsBadRosters() {
        Assert.Throws<InvalidDataException>(() => Wire.ReadRoster(Packet(writer => writer.Write((byte)2))));
        // One player both alive and caught.
        Assert.Throws<InvalidDataException>(() => Wire.ReadRoster(Packet(writer => Wire.WriteRoster(writer, false, [1, 2], [2]))));
        // Also refused: an ID of 0, thirteen IDs in one list, and a byte left over after a valid
        // roster.
        Assert.Throws<InvalidDataException>(() => Wire.ReadRoster(Packet(writer => Wire.WriteRoster(writer, false, [0], []))));
        var thirteen = Enumerable.Range(1, 13).Select(id => (uint)id).ToArray();
        Assert.Throws<InvalidDataException>(() => Wire.ReadRoster(Packet(writer => Wire.WriteRoster(writer, false, thirteen, []))));
        // Thirteen across both lists.
        Assert.Throws<InvalidDataException>(() => Wire.ReadRoster(Packet(writer => Wire.WriteRoster(writer, false, thirteen[..7], thirteen[7..]))));
        Assert.Throws<InvalidDataException>(() => Wire.ReadRoster(Packet(writer => {
            Wire.WriteRoster(writer, false, [1], []);
            writer.Write((byte)0);
        })));
    }

    [Fact]
    public void CatchWindowWaitsOutTheGraceThenNeedsSteadyContact() {
        // With the window opened at 10, contact with target 1 from 11 on is caught only at 13.2;
        // target 2, steady from 13.7, is not caught at 14.1 but is caught at 14.2, half a second
        // in.
        var window = new CatchWindow(10f);
        // Contact during the grace doesn't count towards the catch.
        Assert.False(window.Update(1, 11f));
        Assert.False(window.Update(1, 12.7f));
        Assert.False(window.Update(1, 13.1f));
        Assert.True(window.Update(1, 13.2f));
        // Another target, or none, starts the settling over.
        Assert.False(window.Update(2, 13.3f));
        Assert.False(window.Update(0, 13.5f));
        Assert.False(window.Update(2, 13.7f));
        Assert.False(window.Update(2, 14.1f));
        Assert.True(window.Update(2, 14.2f));
    }

    [Fact]
    public void SplitSpawnChainsClumpsAndAnchorsOnTheSmallest() {
        var split = new SplitSpawn();
        // Each within 18 m of the next: one clump, however wide.
        Vector3[] chain = [Vector3.zero, Vector3.right * 15, Vector3.right * 30, Vector3.right * 45];
        Assert.False(split.Ready(chain, 0, out _, out _));
        Assert.False(split.Ready(chain, 10, out _, out _));
        // The players at 0 and at 5 m forward form one clump, and those at 40 and 43 m form
        // another; the split first seen at 20 is ready at 26 but not at 25.9.
        Vector3[] apart = [Vector3.zero, Vector3.right * 40, Vector3.right * 43, Vector3.forward * 5];
        Assert.False(split.Ready(apart, 20, out _, out _));
        Assert.False(split.Ready(apart, 25.9f, out _, out _));
        Assert.True(split.Ready(apart, 26, out var anchor, out var model));
        // Both clumps hold two players, so the earlier clump gives the anchor, player 0, and
        // player 1, the first of the other clump, is returned as model.
        Assert.Equal(0, anchor);
        Assert.Equal(1, model);
        // Equal clumps: the earlier one keeps the anchor.
        Assert.True(split.Ready([Vector3.right * 40, Vector3.zero], 27, out anchor, out model));
        Assert.Equal((0, 1), (anchor, model));
    }

    [Fact]
    public void MovementMemoryKeepsOnlyMovingSegmentsInThePlayersFrame() {
        var memory = new MovementMemory();
        // Standing nearly still for a whole segment keeps nothing.
        for (var step = 0; step <= 40; step++)
            memory.Observe(new Vector3(step * 0.01f, 0, 0), 0);
        Assert.Null(memory.Pick());
        // Facing +x (yaw 90) and walking +x at 2 m/s is walking forward in the player's own frame.
        for (var step = 1; step <= 40; step++)
            memory.Observe(new Vector3(0.4f + step * 0.25f, 0, 0), 90);
        var segment = memory.Pick()!;
        Assert.Equal(40, segment.Length);
        Assert.True((segment[^1].Velocity - new Vector3(0, 0, 2)).sqrMagnitude < 1e-4f, segment[^1].Velocity.ToString());
        // A teleport drops the steps gathered before it.
        var jumpy = new MovementMemory();
        for (var step = 0; step < 20; step++)
            jumpy.Observe(new Vector3(step * 0.25f, 0, 0), 0);
        // The jump from 4.75 to 100 m leaves no segment to pick.
        jumpy.Observe(new Vector3(100, 0, 0), 0);
        Assert.Null(jumpy.Pick());
    }

    [Fact]
    public void VoiceMemoryKeepsFourLinesAPlayerInTurn() {
        var voice = new VoiceMemory();
        for (byte line = 1; line <= 5; line++)
            voice.Add(7, [line]);
        var picks = Enumerable.Range(0, 5).Select(_ => voice.TryPick(7, out var pcm) ? pcm![0] : 0).ToArray();
        Assert.Equal([2, 3, 4, 5, 2], picks);
        Assert.False(voice.TryPick(8, out _));
        voice.Withdraw(7);
        Assert.False(voice.TryPick(7, out _));
    }
}
