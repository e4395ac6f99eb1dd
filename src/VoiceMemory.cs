/*
 * Captures a few seconds of the local microphone from the game's voice provider while held is
 * true, then stores the result as short clips per player id for mimics to play. Start must succeed
 * before Poll is called each frame. Poll returns false while capture continues and true once it
 * ends, with a finished clip or null. TryPick rotates through a player's clips, and MakeClip turns
 * one into a Unity AudioClip.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BigWalk.Mimics;

/// Short voice recordings, kept only in memory, so what a mimic says comes from a sound the
/// player actually made. Samples are downsampled to 8-bit mono PCM at a fixed rate.
internal sealed class VoiceMemory {
    internal const int Rate = 12_000;
    internal const int MaxLength = 48_000;
    internal const int MinLength = 3_000;

    private readonly Dictionary<uint, Queue<byte[]>> _voices = new();
    private readonly List<float> _recording = new(Rate * 16);
    private LocalVoiceProvider? _source;
    private int _lastHead;
    private int _sampleRate;
    private int _channels;
    private float _stop;

    internal bool Recording => _source != null;

    /// Attaches to the game's local voice provider and reads raw samples from its cached
    /// buffer and write head.
    internal bool Start() {
        var provider = WorldManager.instance != null ? WorldManager.instance.localVoiceProvider : null;
        if (provider == null || provider._format == null || provider.CachedVoiceData == null
                || provider.CachedVoiceData.Length == 0)
            return false;
        _sampleRate = provider._format.SampleRate;
        _channels = provider._channelCount;
        if (_sampleRate < 8000 || _sampleRate > 192000 || _channels is < 1 or > 8)
            return false;
        _lastHead = provider.CachedVoiceWriteHead;
        _recording.Clear();
        // Capture ends on its own four seconds after Start, even if held stays true.
        _stop = Time.unscaledTime + 4f;
        _source = provider;
        return true;
    }

    internal bool Poll(bool held, out byte[]? sample) {
        sample = null;
        var provider = _source;
        var data = provider != null ? provider.CachedVoiceData : null;
        if (data != null && data.Length >= _channels) {
            // The game's voice thread writes the same array, so take the game's own monitor on it.
            var gate = new Il2CppSystem.Object(data.Pointer);
            Il2CppSystem.Threading.Monitor.Enter(gate);
            try {
                var head = provider.CachedVoiceWriteHead;
                var wrote = head - _lastHead;
                if (wrote < 0)
                    wrote += data.Length;
                // A jump larger than half a second of audio, or larger than the buffer, is treated
                // as a gap: its samples are skipped, but the head still advances.
                if (wrote > 0 && wrote <= Mathf.Min(data.Length, _sampleRate * _channels / 2)) {
                    // Stepping by _channels keeps only the first channel of each interleaved
                    // frame. Capture stops at four seconds of mono samples, for example 192,000 at
                    // 48 kHz.
                    for (var index = 0; index + _channels <= wrote && _recording.Count < _sampleRate * 4;
                            index += _channels)
                        _recording.Add(data[(_lastHead + index) % data.Length]);
                }
                _lastHead = head;
            } finally {
                Il2CppSystem.Threading.Monitor.Exit(gate);
            }
        }
        if (held && provider != null && Time.unscaledTime < _stop)
            return false;
        _source = null;

        // Example at 48 kHz: 192,000 samples give 192,000 × 12,000 / 48,000 = 48,000 bytes, and
        // each output byte averages four inputs. Below 12 kHz, the Max keeps to at least from + 1,
        // so inputs repeat. MinLength asks for at least a quarter second.
        var limit = Mathf.Min(MaxLength, (int)((long)_recording.Count * Rate / _sampleRate));
        if (limit >= MinLength) {
            sample = new byte[limit];
            var loudest = 0f;
            for (var index = 0; index < limit; index++) {
                var from = (int)((long)index * _sampleRate / Rate);
                var to = System.Math.Max(from + 1, (int)((long)(index + 1) * _sampleRate / Rate));
                var value = 0f;
                for (var source = from; source < to; source++)
                    value += _recording[source];
                value /= to - from;
                // A non-finite average is dropped rather than converted.
                if (!float.IsFinite(value))
                    value = 0f;
                loudest = Mathf.Max(loudest, Mathf.Abs(value));
                // Silence becomes 128, and the range -1..1 becomes 1..255; MakeClip reverses this
                // with (byte − 128) / 127.
                sample[index] = (byte)Mathf.RoundToInt(128f + Mathf.Clamp(value, -1f, 1f) * 127f);
            }
            // A recording that heard nothing is not worth keeping.
            if (loudest < 0.008f)
                sample = null;
        }
        _recording.Clear();
        return true;
    }

    internal void Add(uint player, byte[] pcm) {
        // Each player keeps at most four clips, and the oldest is dropped when a fifth arrives.
        if (!_voices.TryGetValue(player, out var queue))
            _voices[player] = queue = new(4);
        if (queue.Count == 4)
            queue.Dequeue();
        queue.Enqueue(pcm);
    }

    internal void Withdraw(uint player) {
        _voices.Remove(player);
    }

    internal bool TryPick(uint player, out byte[]? pcm) {
        pcm = null;
        if (!_voices.TryGetValue(player, out var queue) || queue.Count == 0)
            return false;
        // Dequeue then Enqueue rotates the queue, so repeated calls cycle through the stored clips
        // in turn.
        pcm = queue.Dequeue();
        queue.Enqueue(pcm);
        return true;
    }

    internal static AudioClip? MakeClip(byte[] pcm) {
        var samples = new float[pcm.Length];
        for (var index = 0; index < samples.Length; index++)
            samples[index] = (pcm[index] - 128) / 127f;
        var clip = AudioClip.Create("Mimic voice", samples.Length, 1, Rate, false);
        // If SetData fails, the clip is destroyed and null is returned, so callers get either a
        // filled clip or none.
        if (clip != null && !clip.SetData(samples, 0)) {
            UnityEngine.Object.Destroy(clip);
            return null;
        }
        return clip;
    }

    internal void Cancel() {
        _source = null;
        _recording.Clear();
    }

    internal void Clear() {
        Cancel();
        _voices.Clear();
    }
}
