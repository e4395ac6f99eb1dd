// Stand-in for the game's own assembly: its player characters (looks, networking, menu), the world
// manager and the local voice provider with its microphone, in the global namespace as the game
// declares them.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

public class PlayerCharacter : MonoBehaviour {
    public static Il2CppSystem.Collections.Generic.List<PlayerCharacter> allPlayerCharacters = new();
    public uint netId;
    public PlayerLooks looks;
    public PlayerTunings tunings;
    public Rigidbody rb;
    public Transform kernal, cameraTransform;
    public PlayerNetworking playerNetworking;
    public PlayerMenu menu;
    public bool bypassUpdate, bypassLateUpdate, bypassFixedUpdate;
    /// Where the player's input walks the character, in m/s; the host sets it.
    public Vector3 walkVelocity;

    private void Awake() => allPlayerCharacters.Add(this);
    private void OnDestroy() => allPlayerCharacters.Remove(this);

    private void Update() {
        if (bypassUpdate)
            return;
        menu?.Update();
        if (walkVelocity.sqrMagnitude == 0)
            return;
        transform.position += walkVelocity * Time.deltaTime;
        kernal.rotation = Quaternion.LookRotation(walkVelocity);
    }
}

public sealed class PlayerTunings {
    public float forwardSprintSpeed;
}

/// The pause menu: Escape opens and closes it.
public sealed class PlayerMenu {
    public bool open;

    public void Update() {
        if (Input.GetKeyDown(KeyCode.Escape))
            open = !open;
    }
}

public class PlayerLooks : MonoBehaviour {
    public Il2CppReferenceArray<LooksRenderer> headRenderers, torsoRenderers, legsRenderers;

    public sealed class LooksRenderer : Il2CppSystem.Object {
        public LooksRenderer() : base(IntPtr.Zero) { }
        public bool remote;
        public Renderer renderer;
    }
}

public enum Platforms { Steam }

public class PlayerNetworking : MonoBehaviour {
    public Platforms platform;
    public ulong userPlatformId;
    public string userPlatformIdString;
    public bool isHost;
    public string username;
}

public class WorldManager : MonoBehaviour {
    public static WorldManager instance;
    public static PlayerCharacter localPlayerCharacter;
    public LocalVoiceProvider localVoiceProvider;
    public PlayerCameraReferences playerCameraReferences;
}

public sealed class PlayerCameraReferences {
    public Camera playerCamera;
}

public sealed class WaveFormat {
    public int SampleRate = 48000;
}

/// Caches what the microphone hears in a one second ring, written under the array's monitor.
public class LocalVoiceProvider : MonoBehaviour {
    public WaveFormat _format = new();
    public int _channelCount = 1;
    public Il2CppStructArray<float> CachedVoiceData;
    public int CachedVoiceWriteHead;
    /// The microphone, standing in for the device: a 220 Hz tone of this amplitude, null while off.
    public float? microphone;
    private long _written;
    private double _due;

    private void Update() {
        if (microphone is not float level) {
            CachedVoiceData = null;
            return;
        }
        var data = CachedVoiceData ??= new Il2CppStructArray<float>(_format.SampleRate);
        _due += Time.unscaledDeltaTime * (double)_format.SampleRate;
        lock (data) {
            for (; _due >= 1; _due--, _written++) {
                data[CachedVoiceWriteHead] = level * (float)Math.Sin(2 * Math.PI * 220 * (_written % _format.SampleRate) / _format.SampleRate);
                CachedVoiceWriteHead = (CachedVoiceWriteHead + 1) % data.Length;
            }
        }
    }
}
