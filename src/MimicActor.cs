/*
 * Drives one mimic, which is a GameObject with a CharacterController, a 3D AudioSource and a
 * MimicAvatar for its looks. Simulate moves the mimic itself, either by replaying a MovementMemory
 * step every 0.125 s or by running straight at a target when chase is set, and applies gravity
 * through the controller. Interpolate instead eases it toward the last state given to Receive.
 * Both paths end in SetBob, which lifts the avatar body, and State reads the result back.
 */
using UnityEngine;

namespace BigWalk.Mimics;

internal sealed class MimicActor
{
    private const float MaxYawStep = 55f, TopSpeed = 5.6f, DecisionStep = .125f, MaxHeight = .75f, FallDecay = .18f;
    private const float ChaseFloor = 1.5f, ChaseCap = 5.2f, ChaseFallback = 3.6f;
    private const float StickDown = -1.5f, FallFloor = -20f, GravityPerSecond = 18f, TurnPerSecond = 400f, Smooth = 16f;

    internal readonly uint Id;
    internal readonly uint Model;
    internal Vector3 Position => _root.transform.position;
    internal MimicState State => new(Id, Model, Position, _root.transform.eulerAngles.y, _bob);

    private readonly GameObject _root;
    private readonly CharacterController _controller;
    private readonly AudioSource _speaker;
    private MimicAvatar _avatar;
    private PlayerCharacter _avatarSource;
    internal float NextVoice;
    private AudioClip _voiceClip;
    private float _bob, _gait, _verticalSpeed;
    private float _jump;
    private float _yawGoal;
    private float _nextStep;
    private Vector3 _stride;
    private MovementMemory.Step[] _route;
    private int _routeIndex;
    private MimicState _target;

    internal MimicActor(MimicState state, PlayerCharacter source)
    {
        Id = state.Id; Model = state.Model; _target = state;
        _root = new GameObject("Big Walk Mimic");
        _root.transform.SetPositionAndRotation(state.Position, Quaternion.Euler(0, state.Yaw, 0));
        _yawGoal = state.Yaw;
        _controller = _root.AddComponent<CharacterController>();
        _controller.height = 1.55f; _controller.radius = 0.36f; _controller.center = new Vector3(0, .8f, 0); _controller.stepOffset = .24f; _controller.slopeLimit = 50; _controller.minMoveDistance = 0;
        _speaker = _root.AddComponent<AudioSource>();
        _speaker.playOnAwake = false; _speaker.spatialBlend = 1f; _speaker.minDistance = 2f; _speaker.maxDistance = 18f;
        _speaker.rolloffMode = AudioRolloffMode.Linear; _speaker.dopplerLevel = 0;
        NextVoice = Time.unscaledTime + 3.5f;
        SetAppearance(source);
    }

    internal void SetAppearance(PlayerCharacter source)
    {
        // An existing avatar is kept when the source is unchanged or has no looks; otherwise the
        // old avatar is disposed and rebuilt.
        if (_avatar != null && (_avatarSource == source || source == null || source.looks == null)) return;
        _avatar?.Dispose();
        _avatar = new MimicAvatar(_root.transform, source);
        _avatarSource = source;
    }

    internal void Simulate(float now, MovementMemory memory, PlayerCharacter target, bool chase)
    {
        if (now >= _nextStep)
        {
            // When memory or Pick yields null, the route stays null, so the mimic stands still and
            // drops any hop.
            if (_route == null || _routeIndex >= _route.Length) { _route = memory?.Pick(); _routeIndex = 0; }
            if (_route == null) { _stride = Vector3.zero; _jump = 0; }
            else
            {
                var step = _route[_routeIndex++];
                _yawGoal += Mathf.Clamp(step.Turn, -MaxYawStep, MaxYawStep);
                _stride = Vector3.ClampMagnitude(step.Velocity, TopSpeed);
                // For example, a step rising at 2 m/s adds 0.25 to the hop, capped at 0.75, while
                // a step with vertical speed under 0.25 sinks the hop by 0.18.
                _jump = Mathf.Clamp(_jump + step.Velocity.y * DecisionStep, 0f, MaxHeight);
                if (Mathf.Abs(step.Velocity.y) < .25f) _jump = Mathf.MoveTowards(_jump, 0f, FallDecay);
            }
            _nextStep = now + DecisionStep;
        }
        var transform = _root.transform;
        var toTarget = target != null ? target.transform.position - transform.position : Vector3.zero;
        toTarget.y = 0;
        // Only the stride's horizontal part is used, and it is read relative to the goal heading
        // rather than in world axes.
        var velocity = Quaternion.Euler(0, _yawGoal, 0) * new Vector3(_stride.x, 0, _stride.z);
        if (chase && target != null && toTarget.sqrMagnitude > .0001f)
        {
            var cap = target.tunings != null ? target.tunings.forwardSprintSpeed : 0f;
            // For example, sprint speed 5 gives 4.5, sprint speed 7 gives 6.3 capped to 5.2, and
            // zero or missing tunings give 3.6.
            var speed = cap > 0 ? Mathf.Clamp(cap * .9f, ChaseFloor, ChaseCap) : ChaseFallback;
            velocity = toTarget.normalized * speed;
            _yawGoal = Quaternion.LookRotation(velocity).eulerAngles.y;
            _jump = Mathf.MoveTowards(_jump, 0f, Time.deltaTime * 2f);
        }
        // Frame time is capped at 0.05 s, so a long frame cannot move the mimic far in one step.
        float delta = Mathf.Min(Time.deltaTime, .05f);
        // While grounded, a small downward speed keeps the controller pressed to the floor. In the
        // air, gravity adds 18 m/s² downward, limited to 20 m/s.
        _verticalSpeed = _controller.isGrounded ? StickDown : Mathf.Max(FallFloor, _verticalSpeed - GravityPerSecond * delta);
        _controller.Move((velocity + Vector3.up * _verticalSpeed) * delta);
        transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.Euler(0, _yawGoal, 0), TurnPerSecond * delta);
        _gait += delta * velocity.magnitude * 5;
        // The gait phase advances at five times the speed. The bob amplitude is 0.025 per m/s, up
        // to a cap of 0.055 that is reached at 2.2 m/s.
        SetBob(_jump + Mathf.Sin(_gait) * Mathf.Min(.055f, velocity.magnitude * .025f));
    }

    internal void Receive(MimicState state) => _target = state;

    internal void Interpolate()
    {
        var transform = _root.transform;
        // This easing is independent of frame rate: at 60 fps each frame closes about 0.23 of the
        // gap, and Time.timeScale has no effect on it.
        var blend = 1 - Mathf.Exp(-Smooth * Time.unscaledDeltaTime);
        transform.SetPositionAndRotation(Vector3.Lerp(transform.position, _target.Position, blend),
            Quaternion.Slerp(transform.rotation, Quaternion.Euler(0, _target.Yaw, 0), blend));
        SetBob(Mathf.Lerp(_bob, _target.Bob, blend));
    }

    private void SetBob(float value)
    {
        _bob = value;
        _avatar.Body.localPosition = Vector3.up * value;
    }

    internal bool CanSee(PlayerCharacter player)
    {
        // The sight line runs from 1.15 m above the mimic to 0.9 m above the player. Triggers are
        // ignored, and a hit inside the player's own hierarchy still counts as seen.
        var eyes = Position + Vector3.up * 1.15f;
        var toward = player.transform.position + Vector3.up * .9f - eyes;
        return !Physics.Raycast(eyes, toward.normalized, out var hit, toward.magnitude, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
            || hit.collider.transform.IsChildOf(player.transform);
    }

    internal void Play(byte[] pcm)
    {
        // Stopping first destroys the previous clip, so each mimic keeps at most one generated
        // clip alive.
        StopVoice();
        _voiceClip = VoiceMemory.MakeClip(pcm);
        if (_voiceClip != null) _speaker.PlayOneShot(_voiceClip);
    }

    internal void StopVoice()
    {
        _speaker.Stop();
        if (_voiceClip != null) UnityEngine.Object.Destroy(_voiceClip);
        _voiceClip = null;
    }

    internal void Dispose()
    {
        StopVoice();
        _avatar.Dispose();
        UnityEngine.Object.Destroy(_root);
    }
}
