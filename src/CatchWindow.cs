/*
 * Returns true only after the same nonzero target has been held for 0.45 s; any target in the
 * first 2.5 s after spawn counts as none.
 */
namespace BigWalk.Mimics;

internal sealed class CatchWindow
{
    private const float CaptureGrace = 2.5f, SettleTime = .45f;

    private readonly float _graceUntil;
    private uint _target;
    private float _since;

    internal CatchWindow(float spawnedAt) => _graceUntil = spawnedAt + CaptureGrace;

    internal bool Update(uint target, float now)
    {
        if (now < _graceUntil) target = 0;
        if (target != _target) { _target = target; _since = now; }
        return target != 0 && now - _since >= SettleTime;
    }
}
