/*
 * Keeps one ship's sail renderer showing the design stored on the ship's network object, or a
 * local preview in its place. Attach adds and initialises the component once per ship, finding the
 * sail renderer and measuring its UV layout. Update refreshes the design every half second, or at
 * once when forced, by swapping which SailTextures entry is held, and each frame it switches to
 * the see-through material while the local player is aboard. OnDestroy restores the original
 * material and releases the entry. All lists every live tracker for RepaintAll.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Sailwright.Core;

namespace Sailwright.Game
{
    /// <summary>
    /// Paints one ship's sail.
    /// </summary>
    internal sealed class SailTracker : MonoBehaviour
    {
        /// <summary>
        /// Every initialised tracker; Init adds it and OnDestroy removes it.
        /// </summary>
        internal static readonly HashSet<SailTracker> All = new HashSet<SailTracker>();

        public Ship Ship { get; private set; }
        public ZNetView NView { get; private set; }
        public Renderer SailRenderer { get; private set; }
        public Material Original { get; private set; }
        public SailLayout Layout { get; private set; } = SailLayout.Full;

        /// <summary>
        /// Layouts by mesh instance ID, so ships that share a sail mesh measure it only once.
        /// </summary>
        private static readonly Dictionary<int, SailLayout> LayoutCache = new Dictionary<int, SailLayout>();
        /// <summary>
        /// Private Ship field holding the cloth component; when it yields nothing, Init looks under
        /// m_sailObject instead.
        /// </summary>
        private static readonly FieldInfo SailClothField =
            AccessTools.Field(typeof(Ship), "m_sailCloth");

        private Component _cloth;
        /// <summary>
        /// The entry now held. Refresh acquires the next one before releasing this one.
        /// </summary>
        private SailTextures.Entry _entry;
        /// <summary>
        /// Non-null while a preview is set; it then takes the place of the stored design.
        /// </summary>
        private string _preview;
        /// <summary>
        /// The design last applied; clearing it makes the next Refresh acquire again.
        /// </summary>
        public string Shown { get; private set; }
        private float _nextPoll;
        /// <summary>
        /// True from the start, so the first Update paints at once.
        /// </summary>
        private bool _forceRefresh = true;
        public bool ShowingSeeThrough { get; private set; }
        /// <summary>
        /// Shared by all trackers and resolved from the first cloth's type.
        /// </summary>
        private static MethodInfo _setParameterChange;

        public static SailTracker Attach(Ship ship)
        {
            if (ship == null) return null;
            var t = ship.GetComponent<SailTracker>();
            // A ship that already has a tracker gets the same one back, so Attach can be called
            // repeatedly.
            if (t != null) return t;
            t = ship.gameObject.AddComponent<SailTracker>();
            // Ships without a usable sail renderer are not tracked, and the component is removed
            // again.
            if (!t.Init(ship)) { Destroy(t); return null; }
            return t;
        }

        private bool Init(Ship ship)
        {
            Ship = ship;
            NView = ship.GetComponent<ZNetView>();
            _cloth = SailClothField?.GetValue(ship) as Component;

            Renderer r = null;
            if (_cloth != null)
                r = _cloth.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (r == null && ship.m_sailObject != null)
                r = (Renderer)ship.m_sailObject.GetComponentInChildren<SkinnedMeshRenderer>(true)
                    ?? ship.m_sailObject.GetComponentInChildren<MeshRenderer>(true);
            if (r == null || r.sharedMaterial == null)
            {
                SailwrightPlugin.Debug($"{ship.name}: no sail renderer, not tracked.");
                return false;
            }
            SailRenderer = r;
            // The material found at attach time is the base for all painting and is put back on
            // destroy.
            Original = r.sharedMaterial;
            Layout = MeasureLayout(r);
            All.Add(this);
            SailwrightPlugin.Debug($"Tracking {ship.name}: sail {r.name}, material {Original.name}, {Layout}");
            return true;
        }

        private void OnDestroy()
        {
            All.Remove(this);
            // Leaves the ship with its vanilla sail once the tracker goes.
            if (SailRenderer != null && Original != null) SailRenderer.sharedMaterial = Original;
            SailTextures.Release(_entry);
            _entry = null;
        }

        public string StoredDesign()
        {
            if (NView == null || !NView.IsValid()) return "";
            // Normalise turns a missing or invalid stored value into an empty string, which
            // Acquire shows as vanilla.
            return SailDesign.Normalise(NView.GetZDO().GetString(SailNet.DesignKey, ""));
        }

        /// <summary>
        /// Applies the change at once instead of waiting for the next poll.
        /// </summary>
        public void SetPreview(string design) { _preview = design; _forceRefresh = true; Refresh(); }
        public void ClearPreview()            { _preview = null;   _forceRefresh = true; Refresh(); }
        public bool HasPreview => _preview != null;

        public static void RepaintAll()
        {
            // Clearing Shown makes the next Refresh acquire again even for an unchanged design, so
            // a new texture size gives a new key.
            foreach (SailTracker t in All) { t.Shown = null; t._forceRefresh = true; }
        }

        private void Update()
        {
            // Throttled poll of the stored design, which other clients may change.
            if (_forceRefresh || Time.time >= _nextPoll)
            {
                // At most two polls a second per ship.
                _nextPoll = Time.time + 0.5f;
                Refresh();
            }
            // The see-through check runs every frame, unthrottled.
            UpdateSeeThrough();
        }

        private void Refresh()
        {
            _forceRefresh = false;
            string want = _preview ?? StoredDesign();
            // An unchanged design is skipped, but the _entry check makes sure the first call
            // always acquires.
            if (want == Shown && _entry != null) return;
            SailTextures.Entry old = _entry;
            // Acquiring before releasing means that, when the key stays the same, the count never
            // drops to zero and the texture is not destroyed in between.
            _entry = SailTextures.Acquire(Original, want, Layout);
            SailTextures.Release(old);
            Shown = want;
            // Forced so the new entry's material goes on even when the see-through state is
            // unchanged.
            ApplyMaterial(force: true);
        }

        private void UpdateSeeThrough()
        {
            bool want = SailwrightPlugin.SeeThroughEnabled.Value && LocalPlayerAboard();
            // ApplyMaterial is only called when the wanted state differs from the shown one.
            if (want != ShowingSeeThrough) ApplyMaterial(force: false, seeThrough: want);
        }

        private bool LocalPlayerAboard()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return false;
            // Standing on the ship or steering it both count as aboard.
            return p.GetStandingOnShip() == Ship || p.GetControlledShip() == Ship;
        }

        /// <summary>
        /// Puts the solid or see-through material on the sail and notifies the
        /// cloth when the material changes.
        /// </summary>
        private void ApplyMaterial(bool force, bool? seeThrough = null)
        {
            if (SailRenderer == null || _entry == null) return;
            // With no state given, the current one is kept, as Refresh needs.
            bool want = seeThrough ?? ShowingSeeThrough;
            Material m = want ? SailTextures.GetSeeThrough(_entry) : _entry.Solid;
            // When no see-through material can be built, the solid one is shown and the state
            // recorded as solid, so UpdateSeeThrough asks again next frame; after a failed shader
            // search that call returns null at once.
            if (m == null) { m = _entry.Solid; want = false; }
            // Unforced calls do nothing when the resulting state equals the current one.
            if (!force && want == ShowingSeeThrough) return;

            // The cloth is only notified when the renderer's material really changes.
            if (SailRenderer.sharedMaterial != m)
            {
                SailRenderer.sharedMaterial = m;
                NotifyCloth();
            }
            ShowingSeeThrough = want;
        }

        /// <summary>
        /// Calls SetParameterChange on the sail cloth so it picks up the new material.
        /// </summary>
        private void NotifyCloth()
        {
            if (_cloth == null) return;
            try
            {
                // Resolved once and reused for every tracker.
                if (_setParameterChange == null)
                    _setParameterChange = AccessTools.Method(_cloth.GetType(), "SetParameterChange");
                // When the method is not found nothing is invoked; errors are logged only at debug
                // level.
                _setParameterChange?.Invoke(_cloth, null);
            }
            catch (System.Exception e) { SailwrightPlugin.Debug("SetParameterChange: " + e.Message); }
        }

        private static SailLayout MeasureLayout(Renderer r)
        {
            // Uses the skinned mesh first, otherwise the MeshFilter's mesh on the same object.
            Mesh m = (r as SkinnedMeshRenderer)?.sharedMesh
                     ?? r.GetComponent<MeshFilter>()?.sharedMesh;
            if (m == null) return SailLayout.Full;
            int id = m.GetInstanceID();
            if (LayoutCache.TryGetValue(id, out SailLayout cached)) return cached;

            // The layout by mesh name is the fallback; a readable mesh replaces it with a measured
            // one.
            SailLayout layout = Known(m.name);
            if (m.isReadable)
            {
                try
                {
                    Vector3[] verts = m.vertices;
                    Vector2[] uvs = m.uv;
                    int[] tris = m.triangles;
                    // Needs one UV per vertex and at least three vertices; otherwise the layout by
                    // name stays.
                    if (uvs != null && uvs.Length == verts.Length && verts.Length >= 3)
                    {
                        var pos = new float[verts.Length * 3];
                        var fuv = new float[uvs.Length * 2];
                        for (int i = 0; i < verts.Length; i++)
                        {
                            pos[i * 3] = verts[i].x; pos[i * 3 + 1] = verts[i].y; pos[i * 3 + 2] = verts[i].z;
                            fuv[i * 2] = uvs[i].x;   fuv[i * 2 + 1] = uvs[i].y;
                        }
                        layout = SailGeometry.FromMesh(pos, fuv, tris);
                    }
                }
                catch (System.Exception e) { SailwrightPlugin.Debug($"Layout of {m.name}: {e.Message}"); }
            }
            // Cached whether measured, from the fallback or after an error, so each mesh is worked
            // out only once.
            LayoutCache[id] = layout;
            return layout;
        }

        /// <summary>
        /// Fixed layouts for the known sail meshes, used when the mesh is not readable.
        /// </summary>
        internal static SailLayout Known(string meshName)
        {
            switch (meshName)
            {
                // "sail" and "Karve_Sail" keep the default centre of 0.5, 0.5 and emblem scale 1;
                // only "Drakkar_Sail" sets its own.
                case "sail":       return new SailLayout(0.005f, 0.091f, 0.995f, 0.889f, 1.54f);
                case "Karve_Sail": return new SailLayout(0.015f, 0.153f, 0.985f, 0.847f, 1.70f);
                case "Drakkar_Sail": return new SailLayout(0.015f, 0.153f, 0.985f, 0.847f, 1.70f, 0.40f, 0.58f, 0.84f);
                default: return SailLayout.Full;
            }
        }
    }
}
