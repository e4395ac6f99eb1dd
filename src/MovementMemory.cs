using System.Collections.Generic;
using UnityEngine;

namespace BigWalk.Mimics;

/// Records what players actually do -- velocity and turning, sampled at a fixed rate -- so a
/// mimic can replay a believable run. Full segments are kept only when enough of their steps
/// show movement.
internal sealed class MovementMemory {
    /// Sample interval the replay assumes.
    internal const float Interval = 0.125f;

    /// <summary>
    /// At one sample per Interval, 40 steps make a 5 second segment; at most 8 segments are kept,
    /// 40 seconds in all.
    /// </summary>
    private const int SegmentLength = 40;
    private const int SegmentLimit = 8;

    private readonly List<Step[]> _segments = new();
    private readonly List<Step> _steps = new();
    private Vector3 _position;
    private float _yaw;
    private int _movingSteps;
    private bool _started;

    /// Velocity is expressed in the player's own frame so a replay can be rotated to face
    /// wherever the mimic happens to be going.
    internal readonly record struct Step(Vector3 Velocity, float Turn);

    internal void Observe(Vector3 position, float yaw) {
        if (_started) {
            var delta = position - _position;
            // More than 2 units in one sample, which is faster than 16 units per second, counts as
            // a teleport.
            if (delta.sqrMagnitude > 4f) {
                // A teleport would poison the whole segment.
                _steps.Clear();
                _movingSteps = 0;
            } else {
                var turn = Mathf.DeltaAngle(_yaw, yaw);
                var local = Quaternion.Euler(0f, -_yaw, 0f) * (delta / Interval);
                _steps.Add(new Step(local, turn));
                // A step counts as moving above 0.08 units (0.64 units per second) or on a turn of
                // more than 9 degrees.
                if (delta.sqrMagnitude > 0.0064f || Mathf.Abs(turn) > 9f)
                    _movingSteps++;
                if (_steps.Count == SegmentLength) {
                    // A full segment is kept only if at least 10 of its 40 steps moved, and the
                    // oldest is dropped once 8 are stored.
                    if (_movingSteps >= SegmentLength / 4) {
                        if (_segments.Count == SegmentLimit)
                            _segments.RemoveAt(0);
                        _segments.Add(_steps.ToArray());
                    }
                    _steps.Clear();
                    _movingSteps = 0;
                }
            }
        }
        _position = position;
        _yaw = yaw;
        _started = true;
    }

    internal Step[]? Pick() {
        if (_segments.Count > 0)
            return _segments[UnityEngine.Random.Range(0, _segments.Count)];
        return _movingSteps >= SegmentLength / 4 ? _steps.ToArray() : null;
    }
}
