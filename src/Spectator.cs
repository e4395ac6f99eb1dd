using UnityEngine;

namespace BigWalk.Mimics;

/// While a player is out of the hunt, their character stops updating and its rigidbody is
/// frozen. The camera is borrowed to watch another player, and everything is restored on Exit.
internal sealed class Spectator {
    private PlayerCharacter _player;
    private Camera _camera;
    private Rigidbody _body;
    private RigidbodyConstraints _constraints;
    private Vector3 _cameraPosition;
    private Quaternion _cameraRotation;
    private bool _bypassUpdate;
    private bool _bypassLateUpdate;
    private bool _bypassFixedUpdate;
    private bool _snap;

    internal uint Target { get; private set; }

    internal void Enter(PlayerCharacter player, Camera? camera) {
        // Character state is captured once per character, and repeated calls with the same one
        // only update the camera.
        if (_player != player) {
            // A new round can hand us a new character. Restore the previous one first or its
            // rigidbody and script settings would leak.
            Exit();
            _player = player;
            _bypassUpdate = player.bypassUpdate;
            _bypassLateUpdate = player.bypassLateUpdate;
            _bypassFixedUpdate = player.bypassFixedUpdate;
            player.bypassUpdate = player.bypassLateUpdate = player.bypassFixedUpdate = true;
            _body = player.rb;
            if (_body != null) {
                _constraints = _body.constraints;
                _body.constraints = RigidbodyConstraints.FreezeAll;
            }
        }
        // For the same camera, the pose saved when it was first taken is kept, since saving again
        // would store the spectating pose.
        if (camera == null || _camera == camera)
            return;
        RestoreCamera();
        _camera = camera;
        _cameraPosition = camera.transform.localPosition;
        _cameraRotation = camera.transform.localRotation;
        _snap = true;
    }

    internal void Select(uint target) {
        if (Target == target)
            return;
        Target = target;
        _snap = true;
    }

    internal void Track(Transform? subject, float yaw) {
        if (_camera == null || subject == null)
            return;
        // Looking at the target's head, pulled back and up, swinging with the target's own facing.
        var focus = subject.position + Vector3.up * 1.65f;
        // The offset is about 3.59 units long, 1.15 up and 3.4 back.
        var offset = Quaternion.Euler(0f, yaw, 0f) * new Vector3(0f, 1.15f, -3.4f);
        var distance = offset.magnitude;
        var direction = offset / distance;
        // Pulls the camera in front of geometry, 0.1 short of the hit and never nearer than 0.25.
        if (Physics.SphereCast(focus, 0.16f, direction, out var hit, distance,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            distance = Mathf.Max(0.25f, hit.distance - 0.1f);
        // This smoothing runs on unscaled time and is frame-rate independent, with a blend of
        // about 0.18 per frame at 60 fps. A snap jumps straight to the target.
        var blend = _snap ? 1f : 1f - Mathf.Exp(-12f * Time.unscaledDeltaTime);
        var target = focus + direction * distance;
        var look = Quaternion.LookRotation(focus - target);
        var camera = _camera.transform;
        camera.SetPositionAndRotation(Vector3.Lerp(camera.position, target, blend),
            Quaternion.Slerp(camera.rotation, look, blend));
        _snap = false;
    }

    internal void Exit() {
        RestoreCamera();
        if (_player != null) {
            _player.bypassUpdate = _bypassUpdate;
            _player.bypassLateUpdate = _bypassLateUpdate;
            _player.bypassFixedUpdate = _bypassFixedUpdate;
        }
        if (_body != null)
            _body.constraints = _constraints;
        // Cleared so the next Enter captures fresh state and a second Exit restores nothing.
        _player = null;
        _body = null;
        Target = 0;
    }

    private void RestoreCamera() {
        if (_camera != null) {
            _camera.transform.localPosition = _cameraPosition;
            _camera.transform.localRotation = _cameraRotation;
        }
        _camera = null;
    }
}
