/*
 * Caches painted sail materials under a key of original material, design, texture size and layout,
 * and counts holders so that a painted texture and its materials are destroyed when the last
 * holder lets go. Acquire builds an entry through Paint, which reads the source texture's pixels
 * with ReadSource, composes the design with SailRaster.Compose and puts the result on a copy of
 * the original material. GetSeeThrough later adds a second material on a shader that
 * FindSeeThroughShader looks up once per session, unless RetryShaderSearch resets the search.
 * Source pixels are cached by texture until Clear. Every Acquire needs a matching Release.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Sailwright.Core;

namespace Sailwright.Game
{
    /// <summary>
    /// Paints the ship sail once per (original sail, design, texture size, layout) and shares it.
    /// </summary>
    internal static class SailTextures
    {
        /// <summary>
        /// Entries by the full key built in Acquire; an entry stays here while its Refs is above
        /// zero.
        /// </summary>
        private static readonly Dictionary<string, Entry> Entries = new Dictionary<string, Entry>();
        /// <summary>
        /// Read-back RGBA32 pixels by texture instance ID. They are shared by every design and
        /// layout painted over the same source, and only Clear empties them.
        /// </summary>
        private static readonly Dictionary<int, (byte[] data, int w, int h)> SourcePixels =
            new Dictionary<int, (byte[], int, int)>();
        private static Shader _seeThroughShader;
        /// <summary>
        /// Set once a search has run, so a missing shader is not searched for again on every call.
        /// </summary>
        private static bool _seeThroughShaderSearched;

        /// <summary>
        /// State shared by all holders of one key: the painted texture and materials it owns, and
        /// how many holders it has.
        /// </summary>
        internal sealed class Entry
        {
            public string Key;
            public Material Original;
            public Texture2D Texture;
            public Material Painted;
            public Material SeeThrough;
            /// <summary>
            /// Acquire calls not yet matched by Release; at zero the entry is removed and the
            /// objects it owns are destroyed.
            /// </summary>
            public int Refs;
            /// <summary>
            /// Falls back to the unmodified material when there is no design or painting failed, so
            /// a holder always has something to show.
            /// </summary>
            public Material Solid => Painted != null ? Painted : Original;
        }

        internal static int LiveEntries => Entries.Count;
        internal static int LiveTextures => Entries.Values.Count(e => e.Texture != null);

        public static Entry Acquire(Material original, string design, SailLayout layout)
        {
            // A null material gives a null entry, which Release and ApplyMaterial both accept.
            if (original == null) return null;
            // The key holds the original material's instance ID, the normalised design, the
            // configured texture size and the sail's layout, as ships that share a material may
            // lay their sails out differently. For example, ID 4210, the default design and size
            // 1024 give "4210|v1|solid|#F2E6C8|#8B0000|none|#121212|2|1024|" followed by the layout.
            // A new texture size gives a new key, so entries under the old size stay until their
            // holders release them.
            string key = original.GetInstanceID() + "|" + design + "|" + SailwrightPlugin.TextureSize.Value + "|" + layout;
            // The first holder of a key creates the entry; later holders only raise the count.
            if (!Entries.TryGetValue(key, out Entry e))
            {
                e = new Entry { Key = key, Original = original };
                // An empty or unparsable design leaves Texture and Painted null, so Solid is the
                // original material, the vanilla sail. The entry is still stored and counted like
                // any other.
                if (!string.IsNullOrEmpty(design) && SailDesign.TryParse(design, out SailDesign d))
                {
                    // A failure while painting is logged and the entry is kept with the original
                    // material, so the same key is not painted again until it is released.
                    try
                    {
                        e.Texture = Paint(original, d, layout);
                        if (e.Texture != null)
                        {
                            // A copy of the original, so shader and other properties carry over
                            // and only the main texture changes.
                            e.Painted = new Material(original) { name = original.name + " (Sailwright)" };
                            e.Painted.SetTexture("_MainTex", e.Texture);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        SailwrightPlugin.Log.LogWarning($"Could not paint {original.name} with {design}: {ex.Message}");
                    }
                }
                Entries[key] = e;
            }
            e.Refs++;
            return e;
        }

        public static void Release(Entry e)
        {
            if (e == null) return;
            // Only the last holder tears down. Original is not destroyed, because the entry never
            // owned it.
            if (--e.Refs > 0) return;
            Entries.Remove(e.Key);
            if (e.Painted != null) Object.Destroy(e.Painted);
            if (e.SeeThrough != null) Object.Destroy(e.SeeThrough);
            if (e.Texture != null) Object.Destroy(e.Texture);
        }

        public static void Clear()
        {
            // Setting Refs to 1 makes each Release the final one, so every entry is destroyed
            // whatever its count. ToList is needed because Release removes from the dictionary
            // during the loop.
            foreach (Entry e in Entries.Values.ToList()) { e.Refs = 1; Release(e); }
            SourcePixels.Clear();
        }

        public static Material GetSeeThrough(Entry e)
        {
            if (e == null) return null;
            // Built once per entry and reused until the entry is released.
            if (e.SeeThrough != null) return e.SeeThrough;
            Shader shader = FindSeeThroughShader();
            // Without the shader the caller gets null, and ApplyMaterial then uses the solid
            // material.
            if (shader == null) return null;

            // Vanilla entries have no painted texture, so the see-through material shows the
            // original one.
            Texture tex = e.Texture != null ? e.Texture : e.Original.mainTexture;
            var m = new Material(shader) { name = e.Original.name + " (Sailwright see-through)" };
            m.SetTexture("_MainTex", tex);
            // Copies tiling and offset so the texture sits on the mesh as it does with the solid
            // material.
            m.SetTextureScale("_MainTex", e.Original.GetTextureScale("_MainTex"));
            m.SetTextureOffset("_MainTex", e.Original.GetTextureOffset("_MainTex"));
            m.SetFloat("_Cutoff", 0.1f);
            m.SetColor("_Color", new Color(1f, 1f, 1f,
                Mathf.Clamp01(SailwrightPlugin.SeeThroughIntensity.Value)));
            e.SeeThrough = m;
            return m;
        }

        public static void RefreshSeeThroughOpacity()
        {
            // Pushes a changed intensity to see-through materials already built; new ones read the
            // setting in GetSeeThrough.
            float a = Mathf.Clamp01(SailwrightPlugin.SeeThroughIntensity.Value);
            foreach (Entry e in Entries.Values)
                if (e.SeeThrough != null) e.SeeThrough.SetColor("_Color", new Color(1f, 1f, 1f, a));
        }

        internal static Shader FindSeeThroughShader()
        {
            // Once a search has run, its result is returned as it stands, found or not.
            if (_seeThroughShader != null || _seeThroughShaderSearched) return _seeThroughShader;
            _seeThroughShaderSearched = true;
            // If Shader.Find gives nothing, every loaded Shader object is scanned for the same
            // name.
            _seeThroughShader = Shader.Find("Custom/LitParticles");
            if (_seeThroughShader == null)
                _seeThroughShader = Resources.FindObjectsOfTypeAll<Shader>()
                    .FirstOrDefault(s => s != null && s.name == "Custom/LitParticles");
            if (_seeThroughShader == null)
                SailwrightPlugin.Log.LogWarning("Shader Custom/LitParticles not found: see-through sails are off this session.");
            else SailwrightPlugin.Debug("See-through shader found: Custom/LitParticles");
            return _seeThroughShader;
        }

        internal static void RetryShaderSearch()
        {
            // Only a failed search is reset; a found shader stays cached.
            if (_seeThroughShader == null) _seeThroughShaderSearched = false;
        }

        private static Texture2D Paint(Material original, SailDesign d, SailLayout layout)
        {
            Texture src = original.mainTexture;
            // With no main texture there is nothing to paint over, and Acquire keeps the original
            // material.
            if (src == null) return null;
            (byte[] pixels, int w, int h) = ReadSource(src);
            // The output is n by n whatever the source size; Compose samples the nearest source
            // pixel, so the two sizes need not match.
            int n = SailwrightPlugin.TextureSize.Value;
            byte[] outPx = SailRaster.Compose(pixels, w, h, n, n, layout, d);

            // Mipmaps are enabled, so the Apply below builds them for trilinear filtering.
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, true)
            {
                name = "Sailwright " + d.Format()
            };
            tex.wrapMode = src.wrapMode;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            tex.SetPixelData(outPx, 0);
            // The CPU copy is dropped after upload, so this texture cannot be read back later.
            tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            SailwrightPlugin.Debug($"Painted {original.name} {n}px {d.Format()} layout {layout}");
            return tex;
        }

        private static (byte[] data, int w, int h) ReadSource(Texture src)
        {
            int key = src.GetInstanceID();
            // A texture already read is served from the cache without another GPU round trip.
            if (SourcePixels.TryGetValue(key, out (byte[], int, int) cached)) return cached;
            int w = src.width, h = src.height;
            // Blit to a temporary sRGB target and read that back instead of the source.
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The active render target is saved here and restored in finally, even if reading
            // fails.
            RenderTexture prior = RenderTexture.active;
            try
            {
                // Copying through a render target lets ReadPixels get the pixels whether or not
                // the source texture is CPU readable.
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                var read = new Texture2D(w, h, TextureFormat.RGBA32, false, false);
                // ReadPixels reads from the active render target, which is why rt is made active
                // first.
                read.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
                read.Apply(updateMipmaps: false, makeNoLongerReadable: false);
                byte[] raw = read.GetRawTextureData();
                Object.Destroy(read);
                // The clone gives the cache an array of its own.
                var entry = ((byte[])raw.Clone(), w, h);
                SourcePixels[key] = entry;
                return entry;
            }
            finally
            {
                // Restores the caller's render target and hands the temporary one back whatever
                // happened above.
                RenderTexture.active = prior;
                RenderTexture.ReleaseTemporary(rt);
            }
        }
    }
}
