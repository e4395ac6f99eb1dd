// The host's part and no more: loads the plugin as BepInEx does, plays the game around it from
// commands on standard input (see README), and runs its frames at 60 a second of real time.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Mirror;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace BigWalk.Mimics.Example;

public static class Program {
    public static void Main() {
        var game = new Game();
        var commands = new BlockingCollection<string>();
        // Lines are read on a background thread so the frame loop never stalls waiting for input.
        // CompleteAdding at end of input is what later makes IsCompleted true. IsBackground keeps
        // this thread from holding the process open once Main returns.
        new Thread(() => {
            for (string line; (line = Console.ReadLine()) != null;)
                commands.Add(line);
            commands.CompleteAdding();
        }) { IsBackground = true }.Start();
        var clock = Stopwatch.StartNew();
        while (true) {
            // A wait command raises WaitUntil past Frames, which stops this loop and leaves later
            // lines queued. For example, 'wait 0.5' at frame 100 sets 130, so the next line runs
            // only once frame 130 is done.
            while (game.Frames >= game.WaitUntil && commands.TryTake(out var line)) {
                try {
                    game.Run(line);
                } catch (Exception error) when (error is FormatException or KeyNotFoundException or IndexOutOfRangeException or ArgumentException) {
                    Console.WriteLine($"[example] {line}: {error.Message}");
                }
            }
            // The loop ends only after input has closed and the last wait has played out, so a
            // script ending in 'wait 2' still runs its two seconds.
            if (commands.IsCompleted && game.Frames >= game.WaitUntil)
                return;
            game.Frame();
            // Frame N is due at N*1000/60 ms of real time: after frame 60 that is 1000 ms, so a
            // clock at 980 ms sleeps 20. When behind, no sleep happens and frames run back to back
            // until they catch up.
            var ahead = game.Frames * 1000 / 60 - clock.ElapsedMilliseconds;
            if (ahead > 0)
                Thread.Sleep((int)ahead);
        }
    }
}

public sealed class Game {
    /// <summary>
    /// Players by the net id given in the player command; at, walk and leave look them up here, and
    /// an unknown id throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<uint, PlayerCharacter> _players = new();
    /// <summary>
    /// Keys pressed by tap, released again after the next frame.
    /// </summary>
    private readonly List<KeyCode> _tapped = new();
    private readonly Camera _camera;
    /// <summary>
    /// The screen text printed last, so Frame prints only when it changes.
    /// </summary>
    private string _screen = "";

    public Game() {
        // BepInEx creates the [BepInPlugin] class of the plugin's assembly and calls Load.
        var plugin = Assembly.Load("BigWalk.Mimics").GetTypes().Single(type => type.GetCustomAttribute<BepInPlugin>() != null);
        ((BasePlugin)Activator.CreateInstance(plugin)!).Load();
        // The game's objects that outlive scene loads: the world with the voice provider, and the camera.
        var world = new GameObject("World");
        // Kept roots survive the scene command, which destroys every other root object.
        Object.DontDestroyOnLoad(world);
        WorldManager.instance = world.AddComponent<WorldManager>();
        WorldManager.instance.localVoiceProvider = world.AddComponent<LocalVoiceProvider>();
        var view = new GameObject("Player Camera");
        Object.DontDestroyOnLoad(view);
        _camera = view.AddComponent<Camera>();
        WorldManager.instance.playerCameraReferences = new PlayerCameraReferences { playerCamera = _camera };
        // Prints each sound started through an AudioSource; a null clip means a sound was cut
        // short.
        AudioSource.Speaker += (source, clip) => Console.WriteLine(clip == null
            ? $"[audio] {source.gameObject.name} at {source.transform.position} stops"
            : $"[audio] {source.gameObject.name} at {source.transform.position} plays \"{clip.name}\": {Number(clip.length)} s, peak {Number(Peak(clip))}");
    }

    public long Frames { get; private set; }
    public long WaitUntil { get; private set; }

    public void Frame() {
        Engine.Frame(1f / 60);
        Frames++;
        // Releasing tapped keys after the frame holds each one for exactly one frame, in which
        // both GetKey and GetKeyDown read true.
        foreach (var key in _tapped)
            Input.Release(key);
        _tapped.Clear();
        // Newlines become ' / ' so all boxes print on one line; an empty screen prints as '-'.
        var screen = string.Join(" | ", GUI.Boxes).Replace("\n", " / ");
        if (screen != _screen)
            Console.WriteLine($"[screen] {(screen.Length > 0 ? screen : "-")}");
        _screen = screen;
    }

    public void Run(string line) {
        // Words split on any run of spaces; word[0] is the command and the rest are its arguments.
        var word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Blank lines and lines starting with # are skipped as comments.
        if (word.Length == 0 || word[0].StartsWith('#'))
            return;
        switch (word[0]) {
            case "steam": SteamUser.SetSteamID(ulong.Parse(word[1])); break;
            case "host": NetworkServer.active = true; break;
            case "player": Join(uint.Parse(word[1]), ulong.Parse(word[2]), word[3..]); break;
            // at and walk take only x and z; y is fixed at 0, the ground's height.
            case "at": _players[uint.Parse(word[1])].transform.position = new Vector3(Float(word[2]), 0, Float(word[3])); break;
            case "walk": _players[uint.Parse(word[1])].walkVelocity = new Vector3(Float(word[2]), 0, Float(word[3])); break;
            case "leave":
                _players.Remove(uint.Parse(word[1]), out var gone);
                Object.Destroy(gone!.gameObject);
                break;
            case "press": Input.Press(Enum.Parse<KeyCode>(word[1])); break;
            case "release": Input.Release(Enum.Parse<KeyCode>(word[1])); break;
            case "tap":
                var key = Enum.Parse<KeyCode>(word[1]);
                Input.Press(key);
                _tapped.Add(key);
                break;
            // 'mic off' sets no microphone; any other word is parsed as a number and set as the
            // microphone.
            case "mic": WorldManager.instance.localVoiceProvider.microphone = word[1] == "off" ? null : Float(word[1]); break;
            case "scene":
                // The players belong to the scene and go with it.
                SceneManager.LoadScene("Level");
                // LoadScene has already destroyed every root that was not kept, players included,
                // so the table is emptied to match.
                _players.Clear();
                break;
            // Seconds become frames at 60 a second, rounded: 'wait 1.5' at frame 200 sets
            // WaitUntil to 290.
            case "wait": WaitUntil = Frames + (long)Math.Round(Float(word[1]) * 60); break;
            case "show": Show(); break;
            default: Console.WriteLine($"[example] unknown command: {line}"); break;
        }
    }

    /// <summary>
    /// Builds a player body from the player command, where the words after the Steam id are
    /// options: 'name X' sets the name, and 'host', 'local' and 'nolooks' are flags. For 'player 2
    /// 765 name Ann host', the id is 2, the Steam id is 765 and the options are [name, Ann, host].
    /// </summary>
    private void Join(uint id, ulong steamId, string[] options) {
        var at = Array.IndexOf(options, "name");
        // Without a name option the name is Player plus the id, e.g. Player2. A trailing 'name'
        // with no word after it throws IndexOutOfRangeException, which Main reports.
        var name = at >= 0 ? options[at + 1] : "Player" + id;
        var body = new GameObject(name);
        var player = body.AddComponent<PlayerCharacter>();
        player.netId = id;
        player.rb = body.AddComponent<Rigidbody>();
        player.tunings = new PlayerTunings { forwardSprintSpeed = 6f };
        // The kernal is a child of the body with no local offset, and the looks parts hang under
        // it.
        player.kernal = new GameObject("Kernal").transform;
        player.kernal.SetParent(body.transform, false);
        var network = player.playerNetworking = body.AddComponent<PlayerNetworking>();
        network.platform = Platforms.Steam;
        network.userPlatformId = steamId;
        network.userPlatformIdString = steamId.ToString(CultureInfo.InvariantCulture);
        network.isHost = options.Contains("host");
        network.username = name;
        if (!options.Contains("nolooks")) {
            player.looks = body.AddComponent<PlayerLooks>();
            // Head, torso and legs sit under the kernal at heights 1.55, 1.05 and 0.45, each with
            // a material named after the part.
            player.looks.headRenderers = Part<SkinnedMeshRenderer>(player.kernal, name + " head", 1.55f);
            player.looks.torsoRenderers = Part<MeshRenderer>(player.kernal, name + " torso", 1.05f);
            player.looks.legsRenderers = Part<MeshRenderer>(player.kernal, name + " legs", 0.45f);
        }
        // Only a 'local' player gets a menu and becomes WorldManager's local player; Show prints
        // menu state only for players that have one.
        if (options.Contains("local")) {
            player.menu = new PlayerMenu();
            WorldManager.localPlayerCharacter = player;
        }
        // A repeated id replaces the earlier table entry.
        _players[id] = player;
    }

    /// One body part, seen by other players: the head skinned, the others plain meshes.
    private static Il2CppReferenceArray<PlayerLooks.LooksRenderer> Part<T>(Transform kernal, string name, float height) where T : Renderer {
        var part = new GameObject(name);
        part.transform.SetParent(kernal, false);
        part.transform.localPosition = new Vector3(0, height, 0);
        var mesh = new Mesh { name = name, vertices = new Vector3[64] };
        var renderer = part.AddComponent<T>();
        if (renderer is SkinnedMeshRenderer skinned)
            skinned.sharedMesh = mesh;
        else
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
        renderer.sharedMaterials = [new Material(name)];
        // Each part yields a one-element array holding its renderer, marked remote.
        return new([new PlayerLooks.LooksRenderer { remote = true, renderer = renderer }]);
    }

    /// <summary>
    /// Prints the state a script checks: the time, each player, every CharacterController on an
    /// active object as a mimic, the camera and the current screen.
    /// </summary>
    private void Show() {
        Console.WriteLine($"[show] time {Number(Time.unscaledTime)}");
        foreach (var (id, player) in _players)
            Console.WriteLine($"[show] player {id} {player.playerNetworking.username} at {player.transform.position}, " +
                $"bypass {player.bypassUpdate}/{player.bypassLateUpdate}/{player.bypassFixedUpdate}, rigidbody {player.rb.constraints}" +
                (player.menu != null ? $", menu {(player.menu.open ? "open" : "closed")}" : ""));
        foreach (var mimic in Object.FindObjectsOfType<CharacterController>()) {
            // A mimic's first child is taken as its body, and each child of that body as a part,
            // listed with the name of its first shared material. Each part must therefore carry a
            // Renderer with at least one material.
            var body = mimic.transform.GetChild(0);
            var parts = Enumerable.Range(0, body.childCount).Select(index => body.GetChild(index).gameObject)
                .Select(part => $"{part.name} ({part.GetComponent<Renderer>()!.sharedMaterials[0].name})");
            Console.WriteLine($"[show] mimic at {mimic.transform.position}, body: {string.Join(", ", parts)}");
        }
        Console.WriteLine($"[show] camera at {_camera.transform.position}");
        Console.WriteLine($"[show] screen {_screen}");
    }

    private static float Peak(AudioClip clip) {
        // Reads every sample of every channel, and the peak is the largest absolute value. An
        // empty clip gives 0 because Max throws on an empty sequence.
        var samples = new float[clip.samples * clip.channels];
        clip.GetData(samples, 0);
        return samples.Length == 0 ? 0 : samples.Max(Math.Abs);
    }

    /// <summary>
    /// Invariant culture makes '0.5' parse and print the same under any system locale.
    /// </summary>
    private static float Float(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    private static string Number(float value) => value.ToString("F2", CultureInfo.InvariantCulture);
}
