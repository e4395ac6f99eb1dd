/*
 * Sorts player positions into clumps by flood fill: any two players closer than 18 units join, and
 * chains of such links join transitively. Once at least two clumps have persisted for Delay
 * seconds, Ready reports a player in the smallest clump as the anchor and a player from another
 * clump as the model.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BigWalk.Mimics;

/// Reports when the players of the hunt have split into separate clumps and stayed apart
/// for a while.
internal sealed class SplitSpawn {
    private const float DistanceSquared = 18f * 18f;
    private const float Delay = 6f;

    private int[] _group = System.Array.Empty<int>();
    private int[] _queue = System.Array.Empty<int>();
    private float _since = -1f;

    internal bool Ready(IReadOnlyList<Vector3> positions, float now, out int anchor, out int model) {
        anchor = model = -1;
        var count = positions.Count;
        // The work arrays only grow, so repeated calls with the same player count allocate
        // nothing.
        if (_group.Length < count) {
            _group = new int[count];
            _queue = new int[count];
        }
        System.Array.Fill(_group, -1, 0, count);
        var groups = 0;
        // Starting above count makes the first clump always count as the smallest, and the strict
        // < keeps the earliest clump on ties. Example: A at 0, B at 10 and C at 50 along x give
        // {A,B} and {C}, so the anchor is 2 and the model is 0.
        var size = count + 1;
        for (var start = 0; start < count; start++) {
            if (_group[start] >= 0)
                continue;
            var queued = 1;
            _queue[0] = start;
            _group[start] = groups;
            for (var head = 0; head < queued; head++) {
                var origin = positions[_queue[head]];
                for (var other = 0; other < count; other++)
                    if (_group[other] < 0 && (origin - positions[other]).sqrMagnitude < DistanceSquared) {
                        _group[other] = groups;
                        _queue[queued++] = other;
                    }
            }
            if (queued < size) {
                size = queued;
                anchor = start;
            }
            groups++;
        }
        if (groups < 2) {
            Reset();
            return false;
        }
        // _since is not cleared on success, so after the delay every call returns true until Reset
        // runs or the clumps merge.
        if (_since < 0f)
            _since = now;
        if (now - _since < Delay)
            return false;

        // The anchor belongs to the group with the fewest people; the model is anyone outside it.
        for (var index = 0; index < count; index++)
            if (_group[index] != _group[anchor]) {
                model = index;
                break;
            }
        return true;
    }

    internal void Reset() {
        _since = -1f;
    }
}
