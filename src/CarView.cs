/*
 * Draws a chosen car over a stock one and keeps the stock car hidden while it is shown. ForRace or
 * ForLobby attach one CarView to the stock body, record the body and eight part transforms, and
 * register it in a static set that RefreshAll walks. Refresh picks a car name from Cars.Choices,
 * and Show rebuilds only when that car changes, then hides the stock renderers. Build hangs one
 * new object per mesh under the matching stock part, sharing meshes and materials between views
 * through static caches. Clear undoes both the built pieces and the hiding, so the two lists it
 * empties must stay in step with Build and Hide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Effects;
using HarmonyLib;
using Menus.UI;
using Player;
using UnityEngine;

namespace MoreCustomisations;

// Draws a chosen car over a stock one: the chosen car's pieces are built under the stock parts
// that carry them, and the stock renderers (bar the effects) are hidden while it's shown.
internal sealed class CarView : MonoBehaviour
{
    /// <summary>
    /// Hide skips renderers whose names start with this, which keeps the built pieces visible.
    /// </summary>
    private const string PiecePrefix = "MoreCustomisations_Car_";

    // Stock renderers under these stay visible.
    private static readonly string[] KeepUnder = { "Boost", "SurfaceEffects", "Particles" };

    /// <summary>
    /// Destroyed views compare equal to null; RefreshAll prunes them and OnDestroy removes them.
    /// </summary>
    private static readonly HashSet<CarView> Live = new();
    private static readonly Dictionary<CarMesh, Mesh> Meshes = new();
    /// <summary>
    /// Shared by every view and keyed by the car data instance and slot index; a cached material
    /// that has been destroyed is made again.
    /// </summary>
    private static readonly Dictionary<(CarData, int), Material> Materials = new();
    /// <summary>
    /// Static, so it is taken from whichever car builds first and every later material copies it.
    /// </summary>
    private static Material _template;

    private readonly List<GameObject> _pieces = new();
    private readonly List<Renderer> _hidden = new();
    private Transform _root;
    private Transform[] _targets; // body, then the parts in CarFile.Pieces order
    private Func<PlayerData> _player;
    private bool _lobby;
    private CarData _shown;

    /// <summary>
    /// The part order must match CarFile.Pieces, since Build pairs the two by index after the body.
    /// </summary>
    public static CarView ForRace(CarEffects effects, PlayerData player) =>
        For(effects.hood != null ? effects.hood.parent : effects.body,
            new[] { effects.hood, effects.doorLeft, effects.doorRight, effects.doorBack,
                    effects.wheelFL, effects.wheelFR, effects.wheelBL, effects.wheelBR },
            () => player, false);

    public static CarView ForLobby(PlayerInLobby lobby)
    {
        var parts = lobby.carRendererAccessoryHolder;
        if (parts == null) return null;

        // The lambda reads the lobby's private _player field on every Refresh, so a player
        // assigned later is still picked up.
        return For(parts.hood != null ? parts.hood.parent : lobby.carBody != null ? lobby.carBody.transform : null,
            new[] { parts.hood, parts.doorLeft, parts.doorRight, parts.doorBack,
                    parts.wheelFL, parts.wheelFR, parts.wheelBL, parts.wheelBR },
            () => Traverse.Create(lobby).Field("_player").GetValue<PlayerData>(), true);
    }

    private static CarView For(Transform body, Transform[] rest, Func<PlayerData> player, bool lobby)
    {
        // Skip(4) passes over the hood and three doors, leaving the first wheel present.
        var wheel = rest.Skip(4).FirstOrDefault(w => w != null);
        if (body == null || wheel == null)
        {
            Plugin.Log.LogWarning("A car without a body or wheels; leaving it stock.");
            return null;
        }

        // Reusing an existing component means a second call on the same body updates that view
        // instead of stacking another.
        var view = body.GetComponent<CarView>() ?? body.gameObject.AddComponent<CarView>();
        // The lowest transform above both body and wheel; Hide and Template search everything
        // under it.
        view._root = CommonParent(body, wheel);
        view._targets = new[] { body }.Concat(rest).ToArray();
        view._player = player;
        view._lobby = lobby;
        Live.Add(view);
        return view;
    }

    // In the lobby a local racer is shown what it has saved, before the host has answered.
    public void Refresh()
    {
        // The lobby may not have a player yet; the view then stays as it is.
        var player = _player();
        if (player == null) return;

        Show(_lobby && player.type == PlayerData.PlayerType.Local ? Cars.Choices.Saved(player) : Cars.Choices.Get(player));
    }

    public void Show(string name)
    {
        var car = Cars.Get(name);
        try
        {
            // Only a different car rebuilds; the same car skips straight to Hide, which catches
            // stock renderers enabled since.
            if (car != _shown)
            {
                Clear();
                if (car != null) Build(car);
                _shown = car;
            }

            // Hide only takes renderers that are still enabled, so repeated calls add nothing
            // twice to _hidden.
            if (car != null) Hide();
        }
        catch (Exception e)
        {
            // Any failure in Build or Template lands here; Clear removes what was built and
            // restores what was hidden.
            Plugin.Log.LogError($"Couldn't show car '{name}'; showing the stock car. {e}");
            Clear();
            _shown = null;
        }
    }

    public void Rehide()
    {
        if (_shown != null) Hide();
    }

    public static void RefreshAll()
    {
        // Iterates a copy so dead views can be removed from Live inside the loop.
        foreach (var view in Live.ToList())
        {
            if (view == null) Live.Remove(view);
            else view.Refresh();
        }
    }

    private void Build(CarData car)
    {
        var template = Template();
        for (var i = 0; i < CarFile.Pieces.Length; i++)
        {
            var piece = car.Pieces.FirstOrDefault(p => p.Name == CarFile.Pieces[i]);
            // _targets[0] is the body, so CarFile.Pieces[i] is matched to the body at i = 0 and to
            // the parts after it.
            var target = _targets[i];
            if (piece == null) continue;

            if (target == null)
            {
                Plugin.Log.LogWarning($"{car.Name}: this car has no {piece.Name} part to carry it; skipped.");
                continue;
            }

            var parent = target;
            if (piece.Name == "Hatch")
            {
                // The meshes go under the hinge's lid instead of the door itself.
                parent = LiftingHatch.Create(target, piece);
                // Adding the hinge lets Clear destroy it together with the lid and its meshes.
                _pieces.Add(parent.parent.gameObject);
            }

            foreach (var mesh in piece.Meshes)
            {
                var go = new GameObject(PiecePrefix + piece.Name);
                // The same layer keeps the piece under the same camera culling as the stock part.
                go.layer = target.gameObject.layer;
                // With worldPositionStays false the piece sits at the target's origin, so mesh
                // positions read as the target's local space.
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = MeshFor(car, mesh);
                go.AddComponent<MeshRenderer>().sharedMaterial = MaterialFor(car, mesh.Slot, template);
                _pieces.Add(go);
            }
        }
    }

    private void Hide()
    {
        foreach (var renderer in _root.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (renderer.enabled && !renderer.name.StartsWith(PiecePrefix) && !Kept(renderer.transform))
            {
                renderer.enabled = false;
                _hidden.Add(renderer);
            }
        }
    }

    private void Clear()
    {
        foreach (var piece in _pieces)
            if (piece != null) Destroy(piece);
        _pieces.Clear();

        foreach (var renderer in _hidden)
            if (renderer != null) renderer.enabled = true;
        _hidden.Clear();
    }

    private bool Kept(Transform t)
    {
        // Only names between the renderer and _root count, matched as substrings.
        for (; t != null && t != _root; t = t.parent)
            if (KeepUnder.Any(k => t.name.Contains(k))) return true;
        return false;
    }

    // A stock material to copy, preferring one with the game's ramp tint.
    private Material Template()
    {
        if (_template != null) return _template;

        var materials = _root.GetComponentsInChildren<MeshRenderer>(true)
            .SelectMany(r => r.sharedMaterials)
            .Where(m => m != null)
            .ToList();

        // A material with both properties wins; otherwise one with _Color alone. The exception is
        // caught in Show.
        _template = materials.FirstOrDefault(m => m.HasProperty("_RampTint") && m.HasProperty("_Color"))
                    ?? materials.FirstOrDefault(m => m.HasProperty("_Color"));
        if (_template == null)
            throw new InvalidOperationException("no stock material with a _Color to copy");

        Plugin.Log.LogInfo($"Car materials copy '{_template.name}' ({_template.shader.name}).");
        return _template;
    }

    private static Material MaterialFor(CarData car, int slot, Material template)
    {
        if (Materials.TryGetValue((car, slot), out var material) && material != null) return material;

        var s = car.Slots[slot];
        var color = new Color(s.R, s.G, s.B, 1f);
        material = new Material(template) { name = "MoreCustomisations_" + car.Name + "_" + s.Name };
        material.SetColor("_Color", color);
        if (material.HasProperty("_RampTint"))
            material.SetColor("_RampTint", new Color(s.R * 0.75f, s.G * 0.75f, s.B * 0.75f, 1f));

        return Materials[(car, slot)] = material;
    }

    private static Mesh MeshFor(CarData car, CarMesh source)
    {
        // Keyed by the source mesh object, so the mesh name keeps the car that first built it.
        if (Meshes.TryGetValue(source, out var mesh) && mesh != null) return mesh;

        mesh = new Mesh { name = "MoreCustomisations_" + car.Name };
        // Vertices go in before triangles, because Unity rejects triangle indices beyond the
        // vertex count.
        mesh.vertices = Vectors(source.Positions);
        mesh.normals = Vectors(source.Normals);
        mesh.triangles = source.Triangles;

        return Meshes[source] = mesh;
    }

    private static Vector3[] Vectors(float[] xyz)
    {
        // Leftover floats are dropped: 10 floats make 3 vectors.
        var vectors = new Vector3[xyz.Length / 3];
        for (var i = 0; i < vectors.Length; i++)
            vectors[i] = new Vector3(xyz[i * 3], xyz[i * 3 + 1], xyz[i * 3 + 2]);
        return vectors;
    }

    private static Transform CommonParent(Transform a, Transform b)
    {
        var above = new HashSet<Transform>();
        // The set includes a itself, so if b sits under a, a is returned.
        for (var t = a; t != null; t = t.parent) above.Add(t);
        for (var t = b; t != null; t = t.parent)
            if (above.Contains(t)) return t;
        // No shared ancestor means separate hierarchies; a's root is used then.
        return a.root;
    }

    private void OnDestroy()
    {
        Live.Remove(this);
    }

    // A hatch hinged at its own top back edge, lifting as the stock back door swings.
    private sealed class LiftingHatch : MonoBehaviour
    {
        /// <summary>
        /// Degrees of lift per degree of door swing: a door opened 40 degrees tilts the hatch 22
        /// degrees about its x axis.
        /// </summary>
        private const float LiftPerSwing = 0.55f;

        private Transform _door;
        private Quaternion _doorRest;
        private Quaternion _rest;

        // Returns the transform the hatch's meshes go under.
        public static Transform Create(Transform door, CarPiece piece)
        {
            var maxY = float.MinValue;
            var maxZ = float.MinValue;
            var sumX = 0f;
            var count = 0;
            foreach (var mesh in piece.Meshes)
            {
                for (var i = 0; i < mesh.Positions.Length; i += 3)
                {
                    sumX += mesh.Positions[i];
                    maxY = Mathf.Max(maxY, mesh.Positions[i + 1]);
                    maxZ = Mathf.Max(maxZ, mesh.Positions[i + 2]);
                    count++;
                }
            }

            // The hinge sits at the average x, highest y and largest z of the hatch's vertices.
            var hingeAt = new Vector3(sumX / count, maxY, maxZ);

            var hinge = new GameObject("MoreCustomisations_Car_HatchHinge");
            hinge.layer = door.gameObject.layer;
            hinge.transform.SetParent(door.parent, false);
            // Places the hinge, a sibling of the door, at hingeAt taken in the door's local frame.
            hinge.transform.localPosition = door.localPosition + door.localRotation * hingeAt;
            hinge.transform.localRotation = door.localRotation;

            var hatch = hinge.AddComponent<LiftingHatch>();
            hatch._door = door;
            hatch._doorRest = door.localRotation;
            hatch._rest = door.localRotation;

            var lid = new GameObject("MoreCustomisations_Car_HatchLid") { layer = door.gameObject.layer };
            lid.transform.SetParent(hinge.transform, false);
            // Offsetting the lid by -hingeAt puts the vertices back where they would sit under the
            // door, while rotation turns about the hinge.
            lid.transform.localPosition = -hingeAt;
            return lid.transform;
        }

        private void LateUpdate()
        {
            // Once the stock door is gone the hatch stays at its last angle.
            if (_door == null) return;

            // Quaternion.Angle is unsigned, so a swing either way lifts the hatch.
            var swing = Quaternion.Angle(_doorRest, _door.localRotation);
            transform.localRotation = _rest * Quaternion.Euler(swing * LiftPerSwing, 0f, 0f);
        }
    }
}
