/*
 * Builds a rigid copy of a player's look under a new body object. For the head, torso and legs
 * lists, it copies the renderers flagged remote, or else the visible ones, baking skinned meshes
 * into static meshes and reusing materials and property blocks. If fewer than two parts were
 * copied, primitive shapes are added as well. The avatar owns its baked meshes and fallback
 * materials, and Dispose destroys them together with the body.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using PrimitiveType = UnityEngine.PrimitiveType;

namespace BigWalk.Mimics;

internal sealed class MimicAvatar
{
    internal readonly Transform Body;
    /// <summary>
    /// Only meshes this avatar created are tracked here; meshes shared from a MeshFilter are left
    /// out so that Dispose never destroys them.
    /// </summary>
    private readonly List<Mesh> _bakedMeshes = new();
    private readonly List<Material> _materials = new();

    internal MimicAvatar(Transform parent, PlayerCharacter source)
    {
        Body = new GameObject("Mimic body").transform;
        Body.SetParent(parent, false);
        if (source != null && source.looks != null)
        {
            CopyPart(source.transform, source.looks.headRenderers);
            CopyPart(source.transform, source.looks.torsoRenderers);
            CopyPart(source.transform, source.looks.legsRenderers);
        }
        // Fewer than two copied parts counts as failure, and the primitive figure is added
        // alongside any single part that was copied.
        if (Body.childCount < 2) BuildFallback();
    }

    private void CopyPart(Transform player, Il2CppReferenceArray<PlayerLooks.LooksRenderer> variants)
    {
        if (variants == null) return;
        bool any = false;
        foreach (var variant in variants)
            if (variant != null && variant.remote && variant.renderer != null) any |= CopyRenderer(player, variant.renderer);
        // Visible variants are tried only when no remote variant was copied; their results are not
        // checked.
        if (any) return;
        foreach (var variant in variants)
            if (variant != null && variant.renderer != null && variant.renderer.enabled && variant.renderer.gameObject.activeInHierarchy) CopyRenderer(player, variant.renderer);
    }

    private bool CopyRenderer(Transform player, Renderer source)
    {
        Mesh mesh;
        var skinned = source.TryCast<SkinnedMeshRenderer>();
        if (skinned != null)
        {
            if (skinned.sharedMesh == null) return false;
            // The player rig is skinned and the mimic is rigid, so the skeleton is
            // frozen into a copied mesh.
            mesh = new Mesh(); skinned.BakeMesh(mesh);
            // An empty bake is destroyed at once so the mesh is not leaked.
            if (mesh.vertexCount == 0) { UnityEngine.Object.Destroy(mesh); return false; }
            _bakedMeshes.Add(mesh);
        }
        else
        {
            var filter = source.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null) return false;
            mesh = filter.sharedMesh;
        }
        var copy = new GameObject("Copied appearance");
        copy.transform.SetParent(Body, false);
        // The pose is taken relative to the player root, so the copy keeps its offset under the
        // body. Scale uses the source's world scale.
        copy.transform.localPosition = player.InverseTransformPoint(source.transform.position);
        copy.transform.localRotation = Quaternion.Inverse(player.rotation) * source.transform.rotation;
        copy.transform.localScale = source.transform.lossyScale;
        copy.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = copy.AddComponent<MeshRenderer>();
        // Materials are shared rather than instanced, so Dispose does not destroy them.
        renderer.sharedMaterials = source.sharedMaterials;
        // Outfit shaders can carry per-mesh properties in property blocks.  Copying
        // them keeps tinted parts identical to the echoed player.
        var properties = new MaterialPropertyBlock(); source.GetPropertyBlock(properties); renderer.SetPropertyBlock(properties);
        return true;
    }

    private void BuildFallback()
    {
        AddShape(PrimitiveType.Capsule, new Vector3(0, .65f, 0), new Vector3(.64f, .59f, .53f), new Color(.29f, .15f, .38f));
        AddShape(PrimitiveType.Sphere, new Vector3(0, 1.35f, 0), new Vector3(.7f, .57f, .63f), new Color(.44f, .23f, .53f));
        for (int side = -1; side <= 1; side += 2)
            AddShape(PrimitiveType.Sphere, new Vector3(side * .16f, 1.4f, .27f), new Vector3(.13f, .17f, .11f), new Color(1, .79f, .41f));
    }

    private void AddShape(PrimitiveType type, Vector3 position, Vector3 scale, Color color)
    {
        var shape = GameObject.CreatePrimitive(type);
        shape.transform.SetParent(Body, false);
        shape.transform.localPosition = position;
        shape.transform.localScale = scale;
        var collider = shape.GetComponent<Collider>();
        // Destroy only takes effect at the end of the frame, so the collider is disabled first to
        // stop it from blocking raycasts or the controller in the meantime.
        collider.enabled = false;
        UnityEngine.Object.Destroy(collider);
        // Reading material creates an instance for this renderer, which is tracked so Dispose can
        // destroy it.
        var material = shape.GetComponent<Renderer>().material;
        material.color = color;
        _materials.Add(material);
    }

    internal void Dispose()
    {
        UnityEngine.Object.Destroy(Body.gameObject);
        foreach (var mesh in _bakedMeshes) UnityEngine.Object.Destroy(mesh);
        foreach (var material in _materials) UnityEngine.Object.Destroy(material);
    }
}
