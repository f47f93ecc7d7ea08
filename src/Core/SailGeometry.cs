using System;

namespace Sailwright.Core
{
    /// <summary>
    /// Measures what a sail mesh covers of its UV texture.
    /// Pure functions: no Unity types.
    /// </summary>
    public static class SailGeometry
    {
        /// <summary>
        /// <paramref name="pos"/> is xyz triples, <paramref name="uv"/> is uv pairs,
        /// <paramref name="tris"/> is triangle vertex indices.
        ///
        /// The rectangle is the bounding box of the UVs. The cloth centre is the
        /// triangle-area-weighted mean within that rectangle.
        /// </summary>
        public static SailLayout FromMesh(float[] pos, float[] uv, int[] tris)
        {
            int n = uv.Length / 2;
            // Fewer than three UVs, or too few positions for them, fall back to the whole texture.
            if (n < 3 || pos.Length < n * 3) return SailLayout.Full;

            float u0 = float.MaxValue, v0 = float.MaxValue, u1 = float.MinValue, v1 = float.MinValue;
            var lo = new float[] { float.MaxValue, float.MaxValue, float.MaxValue };
            var hi = new float[] { float.MinValue, float.MinValue, float.MinValue };

            for (int i = 0; i < n; i++)
            {
                u0 = Math.Min(u0, uv[i * 2]);     u1 = Math.Max(u1, uv[i * 2]);
                v0 = Math.Min(v0, uv[i * 2 + 1]); v1 = Math.Max(v1, uv[i * 2 + 1]);
                for (int a = 0; a < 3; a++)
                {
                    lo[a] = Math.Min(lo[a], pos[i * 3 + a]);
                    hi[a] = Math.Max(hi[a], pos[i * 3 + a]);
                }
            }

            float height = hi[1] - lo[1];
            // Height is the y extent, and width is the larger of the x and z extents. For example,
            // 3 wide and 2 high gives an aspect of 1.5.
            float width = Math.Max(hi[0] - lo[0], hi[2] - lo[2]);
            float aspect = height > 1e-6f ? width / height : 1f;

            // Triangle-weighted cloth bounds. A single outlier triangle stretches
            // a bounding box; it barely moves a weighted mean.
            float du = Math.Max(u1 - u0, 1e-6f), dv = Math.Max(v1 - v0, 1e-6f);
            double area = 0, cu = 0, cv = 0;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                if (a >= n || b >= n || c >= n) continue;

                double ax = (uv[a * 2] - u0) / du, ay = (uv[a * 2 + 1] - v0) / dv;
                double bx = (uv[b * 2] - u0) / du, by = (uv[b * 2 + 1] - v0) / dv;
                double cx = (uv[c * 2] - u0) / du, cy = (uv[c * 2 + 1] - v0) / dv;

                // Areas are in rectangle-normalised space, so cloth that exactly fills the
                // rectangle sums to 1.
                double ta = Math.Abs((bx - ax) * (cy - ay) - (cx - ax) * (by - ay)) * 0.5;
                area += ta;
                cu += ta * (ax + bx + cx) / 3;
                cv += ta * (ay + by + cy) / 3;
            }
            // With no measurable area, the centre stays at 0.5, 0.5 and the scale at 1.
            if (area < 1e-6)
                return new SailLayout(u0, v0, u1, v1, aspect);

            // Where the cloth covers only part of the bounding rectangle, the
            // emblem scale shrinks with it. Meshes whose cloth nearly fills the
            // rectangle keep a scale of 1.
            float frac = (float)Math.Min(1.0, area);
            // For example, 0.8 gives 0.9, 0.5 gives 0.6, and 0.3 is floored to 0.6.
            float scale = frac > 0.9f ? 1f : Math.Max(0.6f, frac + 0.1f);

            return new SailLayout(u0, v0, u1, v1, aspect,
                (float)(cu / area), (float)(cv / area), scale);
        }
    }
}
