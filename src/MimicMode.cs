/*
 * Runs a Mimics hunt on top of the game's networked session. The host spawns mimic actors driven
 * by sampled player movement and recorded voice lines, has them chase and catch survivors, and
 * streams their state to clients over a Steam peer channel. Each frame, Update calls UpdateMode,
 * which resets everything when the scene, local character or host role changes, samples players on
 * a fixed interval and pumps the network. It then handles the record and clear keys, and either
 * interpolates received mimics (client) or simulates, targets, catches and spawns them (host). A
 * client joins by sending a random join tag, the host answers with its round tag, and every later
 * packet must carry that round tag. LateUpdate drives spectating for caught players and OnGUI
 * draws the status and spectator banners.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using BepInEx.Core.Logging.Interpolation;
using Mirror;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
#nullable disable

namespace BigWalk.Mimics;

public sealed class MimicMode : MonoBehaviour
{
    /// <summary>
    /// Created lazily by UpdateNetwork the first time there is a peer to talk to.
    /// </summary>
    private SteamChannel _channel;
    private Camera _camera;
    private PlayerCharacter _local;
    /// <summary>
    /// True only while a local character exists and the Mirror server is active; a change of this
    /// flag resets the whole world.
    /// </summary>
    private bool _host;
    private bool _smoke;
    private bool _loggedError;
    private bool _roundOver;
    private SteamChannel _smokeChannel;
    private ulong _smokePeer;
    private bool _smokeJoinReceived;
    private bool _smokeVoiceReceived;
    private float _smokeProbeAt;
    private float _smokeProbeEnds;
    /// <summary>
    /// Host-side mimic id counter; ids start at 1 because it is pre-incremented, and it is zeroed
    /// only by ResetWorld.
    /// </summary>
    private uint _nextId;
    /// <summary>
    /// Host counter stamped on each State packet; the client keeps the newest accepted value in
    /// _lastSequence and drops anything not greater.
    /// </summary>
    private uint _sequence;
    private uint _lastSequence;
    /// <summary>
    /// On a client, the Steam ID of the host's character, or 0 while none is seen.
    /// </summary>
    private ulong _steamHost;
    /// <summary>
    /// Zero means no round. The host draws a random nonzero value on each reset, and a client
    /// adopts it from Welcome; packets with any other tag are ignored.
    /// </summary>
    private ulong _round;
    /// <summary>
    /// Random tag a client sends in Join; only a Welcome echoing it is accepted, so replies to an
    /// older join are ignored.
    /// </summary>
    private ulong _joinTag;
    /// <summary>
    /// These timers hold absolute unscaledTime deadlines; setting one to 0 makes its action due on
    /// the next frame.
    /// </summary>
    private float _observeAt;
    private float _joinAt;
    private float _syncAt;
    private float _autoAt;
    private float _receivedAt;
    private float _statusUntil;
    private int _scene = -1;
    private string _status = "";

    /// <summary>
    /// Rebuilt from scratch on every observe tick, keyed by network id.
    /// </summary>
    private readonly Dictionary<uint, PlayerCharacter> _players = new();
    /// <summary>
    /// Host only; entries are dropped when their player disappears, which also withdraws that
    /// player's voice lines.
    /// </summary>
    private readonly Dictionary<uint, MovementMemory> _movement = new();
    private readonly Dictionary<uint, MimicActor> _mimics = new();
    /// <summary>
    /// Steam ID to network id for every other Steam player seen on the last observe tick.
    /// </summary>
    private readonly Dictionary<ulong, uint> _steamPlayers = new();
    /// <summary>
    /// Host only: Steam peers that sent Join, with their join tag; only these receive broadcasts or
    /// may submit samples.
    /// </summary>
    private readonly Dictionary<ulong, ulong> _joined = new();
    private readonly Dictionary<uint, float> _lastVoiceSubmission = new();
    private readonly HashSet<uint> _participants = new();
    private readonly HashSet<uint> _eliminated = new();
    /// <summary>
    /// Kept in ascending network-id order because it is built from the sorted _ordered list.
    /// </summary>
    private readonly List<uint> _alive = new();
    private readonly Spectator _spectator = new();
    private readonly Dictionary<uint, CatchWindow> _catch = new();
    private readonly List<uint> _ordered = new();
    private readonly List<Vector3> _positions = new();
    private readonly SplitSpawn _split = new();
    /// <summary>
    /// Scratch lists reused to collect keys before removal, since a dictionary can't be changed
    /// while it is enumerated.
    /// </summary>
    private readonly List<uint> _remove = new();
    private readonly List<ulong> _close = new();
    private readonly VoiceMemory _voice = new();

    public MimicMode(IntPtr ptr) : base(ptr)
    {
    }

    private void Awake()
    {
        // The smoke flag is only read here; UpdateMode runs the tests once and clears it.
        _smoke = Array.Exists(Environment.GetCommandLineArgs(), arg => arg == "--bigwalk-mimics-smoke");
    }

    private void Update()
    {
        // Only the first of a run of failing frames is logged; any frame that completes re-arms
        // logging.
        try
        {
            UpdateMode();
            _loggedError = false;
        }
        catch (Exception error)
        {
            if (_loggedError) return;
            Plugin.Instance.Log.LogError(error);
            _loggedError = true;
        }
    }

    private void UpdateMode()
    {
        if (_smoke)
        {
            // Tests run once; the Steam loopback probe is scheduled 8 seconds later.
            _smoke = false;
            SmokeTest();
            _smokeProbeAt = Time.unscaledTime + 8f;
        }
        if (_smokeProbeAt > 0f || _smokeChannel != null) ProbeSteam();

        PlayerCharacter local = WorldManager.localPlayerCharacter;
        int scene = SceneManager.GetActiveScene().handle;
        bool host = local != null && NetworkServer.active;
        // Any change of scene, local character or host role discards all hunt state and issues
        // fresh tags.
        if (_scene != scene || _local != local || _host != host)
        {
            ResetWorld();
            _scene = scene;
            _local = local;
            _host = host;
            _joinTag = NewTag();
            _round = host ? NewTag() : 0UL;
            if (local != null) Status(host ? "Mimics spawn when the group splits" : "Looking for the host's Mimics mod");
        }
        // A character without a network id isn't spawned on the network yet, so nothing else runs
        // this frame.
        if (local == null || local.netId == 0) return;

        WorldManager world = WorldManager.instance;
        // The camera falls back from the world's player camera, to the character's camera
        // transform, to Camera.main.
        _camera = world != null && world.playerCameraReferences != null ? world.playerCameraReferences.playerCamera : null;
        if (_camera == null && local.cameraTransform != null) _camera = local.cameraTransform.GetComponent<Camera>();
        if (_camera == null) _camera = Camera.main;

        float now = Time.unscaledTime;
        bool observe = now >= _observeAt;
        if (observe)
        {
            ObservePlayers();
            _observeAt = now + MovementMemory.Interval;
        }

        // The host pumps the network only when other Steam players exist; a client only once it
        // knows the host's Steam ID.
        if (_host ? _steamPlayers.Count > 0 : _steamHost != 0) UpdateNetwork(now);
        Plugin plugin = Plugin.Instance;
        if (Input.GetKeyDown(plugin.Clear.Value))
        {
            _voice.Cancel();
            StopVoices(local.netId);
            // The host withdraws locally and tells clients; a connected client asks the host to do
            // it.
            if (_host) Withdraw(local.netId);
            else if (_round != 0) SteamChannel.Send(_steamHost, Wire.Write(Message.Withdraw, _round), true);
            Status("Your mimic voice samples were cleared");
        }
        // Being caught stops any recording in progress and blocks new ones below.
        if (_eliminated.Contains(local.netId)) _voice.Cancel();
        if (Input.GetKeyDown(plugin.Record.Value) && !_voice.Recording && !_eliminated.Contains(local.netId))
        {
            if (_round == 0) Status("The host's Mimics mod hasn't connected yet");
            else Status(_voice.Start() ? "Recording a mimic line (4 seconds max)" : "Enable your game mic before recording a mimic line");
        }
        // Poll reports true once a recording ends, either on key release or at the length limit; a
        // null buffer means nothing usable was captured.
        if (_voice.Recording && _voice.Poll(Input.GetKey(plugin.Record.Value), out byte[] pcm))
        {
            if (pcm == null) Status("No voice captured");
            else if (_host)
            {
                _voice.Add(local.netId, pcm);
                Status("Mimic voice line saved");
            }
            else if (_round != 0 && SteamChannel.Send(_steamHost, Wire.Write(Message.Sample, _round, writer => writer.Write(pcm)), true))
            {
                Status("Mimic voice line sent to the host");
            }
            else Status("Mimic voice line could not reach the host");
        }

        if (!_host)
        {
            // Clients only smooth towards received states; all simulation, catching and spawning
            // is host-only.
            foreach (MimicActor mimic in _mimics.Values) mimic.Interpolate();
            return;
        }

        if (Input.GetKeyDown(plugin.Restart.Value)) RestartHunt();
        // Rebuilt every frame, before the round-over check, so survivors track players who join or
        // leave.
        RebuildSurvivors();
        if (_roundOver) return;

        // Spawning is evaluated only on observe ticks, the same cadence at which positions are
        // sampled.
        if (observe) UpdateAutomaticSpawn(now, plugin.AutoSpawn.Value);
        foreach (MimicActor mimic in _mimics.Values)
        {
            // Movement stays null when the model player has left, and Simulate receives it as
            // such.
            _movement.TryGetValue(mimic.Model, out MovementMemory movement);
            PlayerCharacter target = FindTarget(mimic);
            mimic.Simulate(now, movement, target, target != null);
            TrackCatch(mimic, target, now);
            // Each mimic speaks at most once per 7 to 15 seconds, and only if its model has a
            // stored line.
            if (now < mimic.NextVoice) continue;
            mimic.NextVoice = now + UnityEngine.Random.Range(7f, 15f);
            if (!_voice.TryPick(mimic.Model, out byte[] line)) continue;
            mimic.Play(line);
            Broadcast(Wire.Write(Message.Play, _round, writer =>
            {
                writer.Write(mimic.Id);
                writer.Write(line);
            }), true);
        }
        // The round ends when someone has been caught and nobody is left alive. Mimics are removed
        // and a state packet is forced out so clients learn at once.
        if (_alive.Count == 0 && _eliminated.Count > 0)
        {
            _roundOver = true;
            RemoveAll();
            _syncAt = 0f;
        }
    }

    /// <summary>
    /// Rebuilds the player tables from the game's character list. The host also feeds each player's
    /// position and heading into its MovementMemory. A client notices a change of host, and the
    /// host prunes state for players and peers that vanished.
    /// </summary>
    private void ObservePlayers()
    {
        _players.Clear();
        _ordered.Clear();
        _steamPlayers.Clear();
        ulong hostPeer = 0;
        Il2CppSystem.Collections.Generic.List<PlayerCharacter> characters = PlayerCharacter.allPlayerCharacters;
        if (characters != null)
        {
            foreach (PlayerCharacter character in characters)
            {
                if (character == null || character.netId == 0 || !character.gameObject.activeInHierarchy) continue;
                uint id = character.netId;
                // A character listed twice is counted once.
                if (!_players.TryAdd(id, character)) continue;
                _ordered.Add(id);
                if (_host)
                {
                    if (!_movement.TryGetValue(id, out MovementMemory movement)) _movement[id] = movement = new MovementMemory();
                    movement.Observe(character.transform.position, Heading(character));
                }
                PlayerNetworking network = character.playerNetworking;
                if (character == _local || network == null || network.platform != Platforms.Steam) continue;
                ulong peer = network.userPlatformId;
                // A valid individual SteamID64 has universe 1 in its top byte and account type 1
                // in the next four bits. If the numeric id fails this test, the string form is
                // parsed instead.
                if (peer >> 56 != 1 || (peer >> 52 & 15) != 1) ulong.TryParse(network.userPlatformIdString, out peer);
                if (peer >> 56 != 1 || (peer >> 52 & 15) != 1) continue;
                _steamPlayers[peer] = id;
                // The last host-flagged Steam player wins; hostPeer stays 0 if none is found.
                if (network.isHost) hostPeer = peer;
            }
        }
        _ordered.Sort();
        // A new or lost host closes the old channel, drops the round and makes the next Join go
        // out immediately.
        if (!_host && _steamHost != hostPeer)
        {
            if (_steamHost != 0) CloseQuietly(_steamHost);
            _steamHost = hostPeer;
            _joinAt = 0f;
            DisconnectClient();
        }
        if (!_host) return;
        _remove.Clear();
        // Keys are collected first and removed afterwards; Withdraw also tells clients to stop
        // that player's voices.
        foreach (uint movementId in _movement.Keys) if (!_players.ContainsKey(movementId)) _remove.Add(movementId);
        foreach (uint movementId in _remove)
        {
            _movement.Remove(movementId);
            _lastVoiceSubmission.Remove(movementId);
            Withdraw(movementId);
        }
        _close.Clear();
        foreach (ulong peer in _joined.Keys) if (!_steamPlayers.ContainsKey(peer)) _close.Add(peer);
        // Joined peers whose character is gone lose their slot and channel.
        foreach (ulong peer in _close) { _joined.Remove(peer); CloseQuietly(peer); }
    }

    /// <summary>
    /// Runs session traffic every frame. Every 2 seconds the host accepts sessions from unjoined
    /// Steam players, while a client without a round sends Join. Then incoming packets are read,
    /// and the host sends state at 10 Hz or a client checks for a timeout.
    /// </summary>
    private void UpdateNetwork(float now)
    {
        _channel ??= new SteamChannel();
        if (now >= _joinAt)
        {
            _joinAt = now + 2f;
            if (_host)
            {
                foreach (ulong peer in _steamPlayers.Keys) if (!_joined.ContainsKey(peer)) SteamChannel.Accept(peer);
            }
            else if (_round == 0) SteamChannel.Send(_steamHost, Wire.Write(Message.Join, _joinTag), true);
        }
        // The host accepts packets only from known Steam players, and a client only from the host.
        _channel.Read(peer => _host ? _steamPlayers.ContainsKey(peer) : peer == _steamHost, ReceivePacket);
        if (_host && _joined.Count > 0 && now >= _syncAt)
        {
            _syncAt = now + 0.1f;
            // State is sent unreliably because a newer packet supersedes a lost one; its count
            // byte fits since spawns stop at Wire.MaxMimics.
            Broadcast(Wire.Write(Message.State, _round, writer =>
            {
                writer.Write(++_sequence);
                writer.Write((byte)_mimics.Count);
                foreach (MimicActor mimic in _mimics.Values) Wire.WriteState(writer, mimic.State);
                Wire.WriteRoster(writer, _roundOver, _alive, _eliminated);
            }), false);
        }
        else if (!_host && _round != 0 && now - _receivedAt > 8f)
        {
            DisconnectClient();
            _joinTag = NewTag();
            Status("Mimic connection interrupted");
        }
    }

    /// <summary>
    /// Truncated or malformed packets end in a caught exception and are dropped silently.
    /// </summary>
    private void ReceivePacket(ulong peer, byte[] payload)
    {
        try
        {
            using BinaryReader reader = new(new MemoryStream(payload, false));
            if (!Wire.Read(reader, out Message kind, out ulong tag)) return;
            if (_host) ReceiveFromPlayer(peer, kind, tag, reader);
            else ReceiveFromHost(kind, tag, reader);
        }
        catch (InvalidDataException) { }
        catch (EndOfStreamException) { }
    }

    private void ReceiveFromPlayer(ulong peer, Message kind, ulong tag, BinaryReader reader)
    {
        // Packets from peers whose character isn't currently seen are ignored.
        if (!_steamPlayers.TryGetValue(peer, out uint player)) return;
        int remaining = Wire.Remaining(reader);
        // A bare Join (re)registers the peer and answers with Welcome, echoing the peer's tag and
        // carrying the round.
        if (kind == Message.Join && remaining == 0)
        {
            _joined[peer] = tag;
            SteamChannel.Send(peer, Wire.Write(Message.Welcome, tag, writer => writer.Write(_round)), true);
            return;
        }
        // Every other message must carry the current round tag from a peer that has joined.
        if (tag != _round || !_joined.ContainsKey(peer)) return;
        if (kind == Message.Sample && remaining is >= VoiceMemory.MinLength and <= VoiceMemory.MaxLength)
        {
            float now = Time.unscaledTime;
            // One sample per player per half second: a second one at 0.3 s after the first is
            // dropped, one at 0.6 s is kept.
            if (_lastVoiceSubmission.TryGetValue(player, out float last) && now - last < 0.5f) return;
            _lastVoiceSubmission[player] = now;
            _voice.Add(player, reader.ReadBytes(remaining));
        }
        else if (kind == Message.Withdraw && remaining == 0) Withdraw(player);
    }

    private void ReceiveFromHost(Message kind, ulong tag, BinaryReader reader)
    {
        int remaining = Wire.Remaining(reader);
        // Only a Welcome with the current join tag and exactly an 8-byte round body is accepted.
        if (kind == Message.Welcome && tag == _joinTag && remaining == 8)
        {
            ulong round = reader.ReadUInt64();
            // A zero or already adopted round is ignored; a new one first clears mimics, voice and
            // the sequence counter.
            if (round == 0 || _round == round) return;
            DisconnectClient();
            _round = round;
            _receivedAt = Time.unscaledTime;
            Status("Mimic hunt connected  /  Run if one spots you");
            return;
        }
        if (_round == 0 || tag != _round) return;
        if (kind == Message.State && remaining >= 8) { ReceiveState(reader); return; }
        // The body is a 4-byte mimic id followed by the raw line, so the line length is remaining
        // minus 4.
        if (kind == Message.Play && remaining is >= 3004 and <= 48004)
        {
            if (_mimics.TryGetValue(reader.ReadUInt32(), out MimicActor mimic)) mimic.Play(reader.ReadBytes(remaining - 4));
            return;
        }
        if (kind == Message.Stop && remaining == 4) StopVoices(reader.ReadUInt32());
    }

    /// <summary>
    /// Applies a full host snapshot: validates it, replaces the roster, removes mimics the host no
    /// longer lists, then creates or updates the rest. A packet that fails any check changes
    /// nothing.
    /// </summary>
    private void ReceiveState(BinaryReader reader)
    {
        uint sequence = reader.ReadUInt32();
        int count = reader.ReadByte();
        // With count 2 the body must still hold at least 2 × StateSize + 3 bytes; out-of-order
        // sequences and oversized counts are dropped too.
        if (sequence <= _lastSequence || count > Wire.MaxMimics || Wire.Remaining(reader) < count * Wire.StateSize + 3) return;
        MimicState[] states = new MimicState[count];
        for (int i = 0; i < count; i++)
        {
            states[i] = Wire.ReadState(reader);
            // A snapshot repeating a mimic id is rejected whole.
            for (int j = 0; j < i; j++) if (states[i].Id == states[j].Id) return;
        }
        HuntRoster roster = Wire.ReadRoster(reader);
        _roundOver = roster.RoundOver;
        _alive.Clear();
        _alive.AddRange(roster.Alive);
        _eliminated.Clear();
        _eliminated.UnionWith(roster.Eliminated);
        _lastSequence = sequence;
        _receivedAt = Time.unscaledTime;
        _remove.Clear();
        foreach (KeyValuePair<uint, MimicActor> pair in _mimics) if (Array.FindIndex(states, state => state.Id == pair.Key) < 0) _remove.Add(pair.Key);
        foreach (uint id in _remove) Remove(id);
        foreach (MimicState state in states)
        {
            _players.TryGetValue(state.Model, out PlayerCharacter model);
            // The model may be missing locally, in which case a null appearance source is passed.
            if (!_mimics.TryGetValue(state.Id, out MimicActor mimic)) _mimics[state.Id] = new MimicActor(state, model);
            else { mimic.SetAppearance(model); mimic.Receive(state); }
        }
    }

    private void Broadcast(byte[] packet, bool reliable)
    {
        foreach (ulong peer in _joined.Keys) SteamChannel.Send(peer, packet, reliable);
    }

    /// <summary>
    /// Survivors are the local player plus every joined peer with a visible character. Catches of
    /// players who left are forgotten, and _alive keeps netId order.
    /// </summary>
    private void RebuildSurvivors()
    {
        _participants.Clear();
        if (_local != null) _participants.Add(_local.netId);
        foreach (ulong peer in _joined.Keys) if (_steamPlayers.TryGetValue(peer, out uint player)) _participants.Add(player);
        _eliminated.IntersectWith(_participants);
        _alive.Clear();
        foreach (uint player in _ordered) if (_participants.Contains(player) && !_eliminated.Contains(player)) _alive.Add(player);
    }

    /// <summary>
    /// Picks the nearest alive player within 14 m that the mimic can see. With players at 5 m
    /// (hidden) and 9 m (visible), the 5 m one is skipped and the 9 m one is returned; at 14 m or
    /// beyond, none is.
    /// </summary>
    private PlayerCharacter FindTarget(MimicActor mimic)
    {
        PlayerCharacter target = null;
        float closest = 14f * 14f;
        foreach (uint player in _alive)
        {
            PlayerCharacter candidate = _players[player];
            float distance = (candidate.transform.position - mimic.Position).sqrMagnitude;
            if (distance >= closest || !mimic.CanSee(candidate)) continue;
            closest = distance;
            target = candidate;
        }
        return target;
    }

    private void TrackCatch(MimicActor mimic, PlayerCharacter player, float now)
    {
        if (!_catch.TryGetValue(mimic.Id, out CatchWindow window)) _catch[mimic.Id] = window = new CatchWindow(now);
        // Contact counts only within 1.4 m and in sight; otherwise 0 is passed, which CatchWindow
        // treats as no contact.
        uint contact = player != null && (player.transform.position - mimic.Position).sqrMagnitude <= 1.4f * 1.4f && mimic.CanSee(player) ? player.netId : 0;
        // The window decides when contact has lasted long enough; TestHuntState pins the expected
        // grace and escape timing.
        if (!window.Update(contact, now)) return;
        _eliminated.Add(contact);
        _alive.Remove(contact);
        // Zeroing _syncAt pushes the new roster to clients on the next network update.
        _syncAt = 0f;
    }

    /// <summary>
    /// Host-only reset of the round. Peers, round tag and voice lines are kept, so clients stay
    /// connected.
    /// </summary>
    private void RestartHunt()
    {
        RemoveAll();
        _eliminated.Clear();
        _roundOver = false;
        _split.Reset();
        _autoAt = 0f;
        _syncAt = 0f;
        Status("The hunt restarted");
    }

    private void UpdateAutomaticSpawn(float now, bool enabled)
    {
        // With auto-spawn off, split tracking is cleared so turning it back on starts timing
        // afresh.
        if (!enabled) { _split.Reset(); return; }
        _positions.Clear();
        foreach (uint player in _alive) _positions.Add(_players[player].transform.position);
        // SplitSpawn returns indices into _positions, which match _alive one for one.
        if (!_split.Ready(_positions, now, out int anchor, out int model) || now < _autoAt ||
            _mimics.Count >= Wire.MaxMimics) return;
        // A successful spawn waits 45 to 75 seconds for the next one; a failed placement retries
        // after 10 seconds.
        _autoAt = now + (Spawn(_players[_alive[anchor]], _players[_alive[model]]) ? UnityEngine.Random.Range(45f, 75f) : 10f);
    }

    /// <summary>
    /// Tries to place a mimic at ground level 7 to 11 m from the anchor, looking like the model.
    /// Returns false when none of the six directions gives a spot.
    /// </summary>
    private bool Spawn(PlayerCharacter anchor, PlayerCharacter model)
    {
        Vector3 center = anchor.transform.position + Vector3.up * 0.8f;
        float start = UnityEngine.Random.Range(0f, 360f);
        float distance = UnityEngine.Random.Range(7f, 11f);
        // Six directions around a random heading are tried, each 7 to 11 m out.
        foreach (float offset in new[] { 0f, 45f, -45f, 90f, -90f, 180f })
        {
            Vector3 direction = Quaternion.Euler(0f, start + offset, 0f) * Vector3.forward;
            // The horizontal path must be clear. A downward ray from 1 m above the target must
            // find ground within 4 m, sloped no steeper than a normal.y of 0.55.
            if (Physics.Raycast(center, direction, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) ||
                !Physics.Raycast(center + distance * direction + Vector3.up, Vector3.down, out RaycastHit hit, 4f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) ||
                hit.normal.y < 0.55f) continue;
            Vector3 position = hit.point + Vector3.up * 0.05f;
            // The spot is skipped if a body-sized capsule there overlaps anything.
            if (Physics.CheckCapsule(position + Vector3.up * 0.42f,
                position + Vector3.up * 1.23f, 0.34f, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore)) continue;
            uint id = ++_nextId;
            _mimics.Add(id, new MimicActor(new MimicState(id, model.netId, position, Heading(model), 0f), model));
            _syncAt = 0f;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Uses the kernal transform's yaw when present, otherwise the character's own.
    /// </summary>
    private static float Heading(PlayerCharacter player)
    {
        return player.kernal != null ? player.kernal.eulerAngles.y : player.transform.eulerAngles.y;
    }

    /// <summary>
    /// Removes a player's stored voice lines, silences mimics using them, and tells joined clients
    /// to do the same.
    /// </summary>
    private void Withdraw(uint player)
    {
        _voice.Withdraw(player);
        StopVoices(player);
        if (_joined.Count > 0) Broadcast(Wire.Write(Message.Stop, _round, writer => writer.Write(player)), true);
    }

    private void StopVoices(uint player)
    {
        foreach (MimicActor mimic in _mimics.Values) if (mimic.Model == player) mimic.StopVoice();
    }

    private void Status(string value) { _status = value; _statusUntil = Time.unscaledTime + 4.5f; }

    /// <summary>
    /// Runs spectating only for a caught local player; anyone else leaves spectator mode every
    /// frame.
    /// </summary>
    private void LateUpdate()
    {
        if (_local == null || !_eliminated.Contains(_local.netId)) { _spectator.Exit(); return; }
        _spectator.Enter(_local, _camera);
        // Spectator.Enter bypasses the character's updates, so the menu is updated here instead.
        _local.menu?.Update();
        int count = _alive.Count;
        if (count == 0) return;
        // Unknown or missing targets fall back to the first survivor; arrows wrap, so with three
        // survivors Left from index 0 gives (0 + 3 − 1) % 3 = 2.
        int index = _alive.IndexOf(_spectator.Target);
        if (index < 0) index = 0;
        else if (Input.GetKeyDown(KeyCode.RightArrow)) index = (index + 1) % count;
        else if (Input.GetKeyDown(KeyCode.LeftArrow)) index = (index + count - 1) % count;
        uint player = _alive[index];
        if (!_players.TryGetValue(player, out PlayerCharacter character) || character == null) return;
        _spectator.Select(player);
        _spectator.Track(character.transform, Heading(character));
    }

    private void OnGUI()
    {
        if (_local == null) return;
        // The status line stays up 4.5 seconds after each Status call, and for the whole of a
        // recording.
        if (_voice.Recording || Time.unscaledTime < _statusUntil)
            GUI.Box(new Rect((Screen.width - 480) / 2f, Screen.height - 110, 480, 25), _status);
        if (!_eliminated.Contains(_local.netId)) return;
        // The title names the spectated survivor when one is known, otherwise it shows a generic
        // caught or round-over text.
        string title = _roundOver ? "Everyone was caught" : "Caught — spectating";
        if (!_roundOver && _players.TryGetValue(_spectator.Target, out PlayerCharacter target) && target != null)
        {
            string name = target.playerNetworking?.username;
            if (!string.IsNullOrWhiteSpace(name)) title = "Spectating " + name;
        }
        GUI.Box(new Rect((Screen.width - 420) / 2f, 24, 420, 46), title + "\n" +
            (_roundOver ? (_host ? "F11 to restart the hunt" : "Waiting for the host to restart") : "Left / Right arrows to switch"));
    }

    /// <summary>
    /// Also drops the mimic's catch window, so a reused id starts from scratch.
    /// </summary>
    private void Remove(uint id)
    {
        if (_mimics.Remove(id, out MimicActor mimic)) mimic.Dispose();
        _catch.Remove(id);
    }

    private void RemoveAll()
    {
        foreach (MimicActor mimic in _mimics.Values) mimic.Dispose();
        _mimics.Clear();
        _catch.Clear();
    }

    /// <summary>
    /// Drops everything tied to the current round: mimics, stored voice, the round tag and the
    /// sequence counter.
    /// </summary>
    private void DisconnectClient()
    {
        RemoveAll();
        _voice.Clear();
        _round = 0;
        _lastSequence = 0;
    }

    /// <summary>
    /// Full teardown, used on scene or role change and on destroy. Sessions are closed before the
    /// peer tables are cleared, because those tables list them.
    /// </summary>
    private void ResetWorld()
    {
        DisconnectClient();
        _spectator.Exit();
        _alive.Clear();
        _participants.Clear();
        _eliminated.Clear();
        _roundOver = false;
        if (_steamHost != 0) CloseQuietly(_steamHost);
        foreach (ulong peer in _joined.Keys) CloseQuietly(peer);
        _joined.Clear();
        _steamPlayers.Clear();
        _players.Clear();
        _ordered.Clear();
        _movement.Clear();
        _lastVoiceSubmission.Clear();
        _steamHost = 0;
        _nextId = _sequence = 0;
        _split.Reset();
        _positions.Clear();
        _observeAt = _joinAt = _syncAt = _autoAt = _statusUntil = 0f;
    }

    /// <summary>
    /// Channel-closing errors are logged at debug level only, so a reset never fails halfway.
    /// </summary>
    private static void CloseQuietly(ulong peer)
    {
        try { SteamChannel.Close(peer); }
        catch (Exception error) { Plugin.Instance.Log.LogDebug(error); }
    }

    /// <summary>
    /// Eight random bytes with the low bit forced on; the value is never 0, which stays reserved
    /// for no round.
    /// </summary>
    private static ulong NewTag()
    {
        Span<byte> value = stackalloc byte[8];
        RandomNumberGenerator.Fill(value);
        return BitConverter.ToUInt64(value) | 1;
    }

    private void OnDestroy() { ResetWorld(); }

    /// <summary>
    /// Sends a Join and a maximum-size Play packet to the local Steam ID with tag 7. Both must be
    /// read back within 8 seconds. Success sets _smokeProbeEnds to 0, which changes the final
    /// message and ends the probe.
    /// </summary>
    private void ProbeSteam()
    {
        float now = Time.unscaledTime;
        if (_smokeProbeAt > 0f && now >= _smokeProbeAt)
        {
            _smokeProbeAt = 0f;
            _smokePeer = SteamUser.GetSteamID().m_SteamID;
            if (_smokePeer == 0)
            {
                Plugin.Instance.Log.LogWarning("Steam smoke probe could not obtain a local player ID.");
                return;
            }
            _smokeChannel = new SteamChannel();
            _smokeProbeEnds = now + 8f;
            bool joinSent = SteamChannel.Send(_smokePeer, Wire.Write(Message.Join, 7), true);
            bool voiceSent = SteamChannel.Send(_smokePeer, Wire.Write(Message.Play, 7, writer =>
            {
                writer.Write(1U);
                writer.Write(new byte[VoiceMemory.MaxLength]);
            }), true);
            Plugin.Instance.Log.LogInfo($"Steam loopback sends accepted: join {joinSent}, voice {voiceSent}.");
        }
        if (_smokeChannel == null) return;
        // Only loopback packets tagged 7 count; each flag stays set once seen.
        _smokeChannel.Read(peer => peer == _smokePeer, (_, bytes) =>
        {
            using BinaryReader reader = new(new MemoryStream(bytes));
            if (!Wire.Read(reader, out Message kind, out ulong tag) || tag != 7) return;
            _smokeJoinReceived |= kind == Message.Join && Wire.Remaining(reader) == 0;
            _smokeVoiceReceived |= kind == Message.Play && Wire.Remaining(reader) == 48004;
            if (!_smokeJoinReceived || !_smokeVoiceReceived) return;
            Plugin.Instance.Log.LogInfo("Steam loopback received both the join and max-size voice packets.");
            _smokeProbeEnds = 0f;
        });
        // The channel is closed and dropped either on success or when the 8-second window expires.
        if (now < _smokeProbeEnds) return;
        if (_smokeProbeEnds != 0f) Plugin.Instance.Log.LogWarning("Steam loopback send produced no received packet.");
        CloseQuietly(_smokePeer);
        _smokeChannel = null;
    }

    /// <summary>
    /// Self-checks for CatchWindow timing, roster encoding, and the spectator's lock, follow and
    /// restore cycle on a disabled fixture object.
    /// </summary>
    private static void TestHuntState()
    {
        CatchWindow window = new(2f);
        // The window opens at 2 s; contact with player 1 is broken before it counts, and only
        // player 2's contact from 5.1 s to 5.6 s must eliminate.
        if (window.Update(1, 3f) || window.Update(1, 4.5f) || window.Update(1, 4.75f) || window.Update(0, 4.8f) ||
            window.Update(1, 4.9f) || window.Update(2, 5.1f) || !window.Update(2, 5.6f))
            throw new InvalidOperationException("Mimic contact grace, escape or elimination timing failed.");

        using BinaryReader reader = new(new MemoryStream(Wire.Write(Message.State, 8, writer =>
            Wire.WriteRoster(writer, false, [1], [2, 3]))));
        if (!Wire.Read(reader, out Message kind, out ulong tag) || kind != Message.State || tag != 8)
            throw new InvalidOperationException("Hunt packet header failed.");
        HuntRoster roster = Wire.ReadRoster(reader);
        if (roster.RoundOver || roster.Alive.Length != 1 || roster.Alive[0] != 1 || roster.Eliminated.Length != 2 ||
            roster.Eliminated[1] != 3) throw new InvalidOperationException("Survivors and spectating players did not round-trip.");

        GameObject fixture = new("Spectator smoke fixture");
        fixture.SetActive(false);
        GameObject target = new("Spectator smoke target");
        try
        {
            PlayerCharacter player = fixture.AddComponent<PlayerCharacter>();
            player.rb = fixture.AddComponent<Rigidbody>();
            Camera camera = fixture.AddComponent<Camera>();
            Spectator spectator = new();
            Vector3 cameraPosition = camera.transform.localPosition;
            RigidbodyConstraints constraints = player.rb.constraints;
            spectator.Enter(player, camera);
            if (!player.bypassUpdate || !player.bypassLateUpdate || !player.bypassFixedUpdate || player.rb.constraints != RigidbodyConstraints.FreezeAll)
                throw new InvalidOperationException("Spectator failed to lock player controls.");

            spectator.Select(4);
            target.transform.position = new Vector3(0f, -550f, 0f);
            spectator.Track(target.transform, 0f);
            if (spectator.Target != 4 || camera.transform.position.y > -500f)
                throw new InvalidOperationException("Spectator camera did not follow the survivor.");

            spectator.Exit();
            // Exit must undo every flag, the rigidbody constraints and the camera's local
            // position.
            if (player.bypassUpdate || player.bypassLateUpdate || player.bypassFixedUpdate || player.rb.constraints != constraints ||
                camera.transform.localPosition != cameraPosition)
                throw new InvalidOperationException("Spectator failed to restore player controls or camera.");
        }
        finally
        {
            Destroy(fixture);
            Destroy(target);
        }
    }

    /// <summary>
    /// Self-tests run once from the command-line flag. They check split-spawn timing, movement
    /// sampling and state encoding, then storing, picking and withdrawing a voice line on a
    /// temporary actor, and finish with TestHuntState.
    /// </summary>
    private void SmokeTest()
    {
        SplitSpawn split = new();
        Vector3[] together = [Vector3.zero, Vector3.right * 3, Vector3.right * 6];
        Vector3[] apart = [Vector3.zero, Vector3.right * 4, Vector3.right * 30];
        Vector3[] twoGroups = [Vector3.zero, Vector3.right * 4, Vector3.right * 30, Vector3.right * 34];
        // A single player or a close group never triggers, and a split that rejoins at time 6
        // restarts the clock. The split must hold from 8 to 14, anchoring on the straggler at
        // index 2 with a model from the other group.
        if (split.Ready([Vector3.zero], 0, out _, out _) || split.Ready(together, 0, out _, out _) ||
            split.Ready(apart, 1, out _, out _) || split.Ready(apart, 5, out _, out _) ||
            split.Ready(together, 6, out _, out _) || split.Ready(apart, 8, out _, out _) ||
            !split.Ready(apart, 14, out int first, out int second) || first != 2 || second == 2)
            throw new InvalidOperationException("Timed split spawning failed");

        split.Reset();
        // With two pairs 26 m apart, spawning waits 6 seconds, then anchors in the first pair and
        // models on the second.
        if (split.Ready(twoGroups, 20, out _, out _) || !split.Ready(twoGroups, 26, out int anchor, out int model) ||
            anchor > 1 || model < 2) throw new InvalidOperationException("Two-group split spawning failed");

        MovementMemory movement = new();
        // Forty-one observations at 0.25 m spacing are expected to yield forty steps.
        for (int frame = 0; frame <= 40; frame++) movement.Observe(new Vector3(frame * 0.25f, 0, 0), 90);
        MovementMemory.Step[] pick = movement.Pick();
        if (pick == null || pick.Length != 40) throw new InvalidOperationException("Movement sampling failed");

        MimicState example = new(1, 5, new Vector3(0f, -500f, 0f), 85f, 0.12f);
        MimicActor actor = new(example, null);
        try
        {
            using BinaryReader reader = new(new MemoryStream(Wire.Write(Message.State, 7, writer =>
                Wire.WriteState(writer, example))));
            if (!Wire.Read(reader, out Message packetKind, out ulong packetTag) || packetTag != 7 ||
                packetKind != Message.State || Wire.Remaining(reader) != Wire.StateSize || Wire.ReadState(reader) != example)
                throw new InvalidOperationException("State packet did not round trip");

            // A minimum-length buffer filled with 128 is added, picked and played, then withdrawn.
            byte[] raw = new byte[VoiceMemory.MinLength];
            Array.Fill<byte>(raw, 128);
            _voice.Add(example.Model, raw);
            if (!_voice.TryPick(example.Model, out byte[] line)) throw new InvalidOperationException("Voice bank failed");
            actor.Play(line);
            _voice.Withdraw(example.Model);
            if (_voice.TryPick(example.Model, out _)) throw new InvalidOperationException("Voice withdrawal failed");
            TestHuntState();
            Plugin.Instance.Log.LogInfo("Survival smoke passed: split timing, capture timing, spectator state encoding, movement and voice playback.");
        }
        finally
        {
            actor.Dispose();
        }
    }
}
