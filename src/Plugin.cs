/*
 * Reads the key and host settings from the BepInEx config and creates one persistent object that
 * carries the MimicMode component, which does the rest of the work.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace BigWalk.Mimics;

[BepInPlugin(Id, "Big Walk Mimics", "0.4.0")]
public sealed class Plugin : BasePlugin {
    public const string Id = "scout.bigwalk.mimics";

    /// <summary>
    /// Set first in Load, so other code can reach the bound config entries through this instance.
    /// </summary>
    internal static Plugin Instance;
    internal ConfigEntry<KeyCode> Record;
    internal ConfigEntry<KeyCode> Clear;
    internal ConfigEntry<KeyCode> Restart;
    internal ConfigEntry<bool> AutoSpawn;

    public override void Load() {
        Instance = this;
        Record = Config.Bind("Keys", "RecordVoice", KeyCode.F7,
            "Hold to give the mimic a voice line.");
        Clear = Config.Bind("Keys", "ClearVoice", KeyCode.F6,
            "Withdraw your voice samples from this session.");
        Restart = Config.Bind("Keys", "RestartHunt", KeyCode.F11,
            "Host: restart the hunt and revive everyone.");
        AutoSpawn = Config.Bind("Host", "AutoSpawn", true,
            "Spawn mimics when the group splits up.");

        // MimicMode must be registered with the IL2CPP runtime before AddComponent can attach it.
        // DontDestroyOnLoad keeps the host object and its component alive across scene loads.
        ClassInjector.RegisterTypeInIl2Cpp<MimicMode>();
        var host = new GameObject("Big Walk Mimics");
        UnityEngine.Object.DontDestroyOnLoad(host);
        host.AddComponent<MimicMode>();
        Log.LogInfo("Ready. Run from mimics. Caught players spectate. F11 restarts the hunt (host).");
    }
}
