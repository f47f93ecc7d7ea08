using System;
using System.Globalization;

namespace Sailwright.Core
{
    public struct Rgb : IEquatable<Rgb>
    {
        public byte R, G, B;
        public Rgb(byte r, byte g, byte b) { R = r; G = g; B = b; }
        /// <summary>
        /// Always uppercase with a leading '#'. For example, (139, 0, 0) gives "#8B0000".
        /// </summary>
        public string Hex => string.Format("#{0:X2}{1:X2}{2:X2}", R, G, B);

        public static bool TryParse(string s, out Rgb c)
        {
            c = default;
            if (string.IsNullOrEmpty(s)) return false;
            s = s.Trim();
            if (s.StartsWith("#")) s = s.Substring(1);
            // After trimming and an optional '#', exactly six hex digits are required. HexNumber
            // accepts no sign or prefix.
            if (s.Length != 6) return false;
            if (!int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int v)) return false;
            // The byte casts keep the low 8 bits of each shift. For example, 0x8B0000 gives R
            // 0x8B, G 0 and B 0.
            c = new Rgb((byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }

        public bool Equals(Rgb o) => R == o.R && G == o.G && B == o.B;
        public override bool Equals(object o) => o is Rgb c && Equals(c);
        /// <summary>
        /// The three channels pack into 24 bits, so distinct colours never share a hash.
        /// </summary>
        public override int GetHashCode() { unchecked { return R << 16 | G << 8 | B; } }
    }

    /// <summary>
    /// A persisted sail design. The empty design means vanilla.
    /// </summary>
    public sealed class SailDesign
    {
        public const string Version = "v1";
        public const int MaxLength = 80;

        public static readonly string[] Patterns =
            { "solid", "stripes", "bands", "chevron", "quartered", "border",
              "cross", "saltire", "diagonal", "checker" };

        public static readonly string[] Emblems =
            { "none", "raven", "wolf", "serpent", "sunwheel", "valknut", "hammer" };

        /// <summary>Quick palette of sail colours.</summary>
        public static readonly Rgb[] Palette =
        {
            new Rgb(0xF2,0xE6,0xC8), new Rgb(0xD9,0xC9,0xA3), new Rgb(0xFF,0xFF,0xFF),
            new Rgb(0x8A,0x8A,0x8A), new Rgb(0x2B,0x2B,0x2B), new Rgb(0x12,0x12,0x12),
            new Rgb(0x6B,0x4F,0x3A), new Rgb(0xC8,0x64,0x1E), new Rgb(0x8B,0x00,0x00),
            new Rgb(0xB2,0x22,0x22), new Rgb(0xD4,0xA0,0x17), new Rgb(0x55,0x6B,0x2F),
            new Rgb(0x2E,0x4A,0x2E), new Rgb(0x1F,0x3A,0x5F), new Rgb(0x3B,0x6E,0x8F),
            new Rgb(0x4B,0x2E,0x5C),
        };

        public string Pattern = "solid";
        public Rgb Main = new Rgb(0xF2, 0xE6, 0xC8);
        public Rgb Second = new Rgb(0x8B, 0x00, 0x00);
        public string Emblem = "none";
        public Rgb EmblemColour = new Rgb(0x12, 0x12, 0x12);
        public int EmblemSize = 2;                        // 1 small, 2 medium, 3 large

        /// <summary>
        /// A shallow copy is enough: Rgb is a struct and strings are immutable.
        /// </summary>
        public SailDesign Clone() => (SailDesign)MemberwiseClone();

        /// <summary>Stored format. Every field is checked on the way back in.</summary>
        public string Format()
        {
            // The default design formats as "v1|solid|#F2E6C8|#8B0000|none|#121212|2", which is 40
            // characters, well under MaxLength.
            return string.Format(CultureInfo.InvariantCulture,
                "{0}|{1}|{2}|{3}|{4}|{5}|{6}",
                Version, Pattern, Main.Hex, Second.Hex, Emblem, EmblemColour.Hex, EmblemSize);
        }

        public override string ToString() => Format();

        public static bool TryParse(string s, out SailDesign d)
        {
            d = null;
            // Stored designs come from other clients, so overlong input is refused before
            // splitting.
            if (string.IsNullOrEmpty(s) || s.Length > MaxLength) return false;
            string[] p = s.Split('|');
            // Fields after the seventh are ignored. A different version tag means the value is not
            // a design.
            if (p.Length < 7 || p[0] != Version) return false;

            var o = new SailDesign();
            // An unknown pattern or emblem falls back to the default. A bad colour or size rejects
            // the whole design.
            o.Pattern = Array.IndexOf(Patterns, p[1]) >= 0 ? p[1] : "solid";
            o.Emblem = Array.IndexOf(Emblems, p[4]) >= 0 ? p[4] : "none";
            if (!Rgb.TryParse(p[2], out o.Main)) return false;
            if (!Rgb.TryParse(p[3], out o.Second)) return false;
            if (!Rgb.TryParse(p[5], out o.EmblemColour)) return false;
            if (!int.TryParse(p[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out int size)) return false;
            // Clamped to 1..3. For example, 0 becomes 1 and 9 becomes 3.
            o.EmblemSize = Math.Max(1, Math.Min(3, size));
            d = o;
            return true;
        }

        /// <summary>Empty when the input is not a valid design: which means vanilla.</summary>
        public static string Normalise(string s) => TryParse(s, out SailDesign d) ? d.Format() : "";
    }

    /// <summary>
    /// The sail's footprint within its UV texture, and where the cloth sits within
    /// that footprint.
    /// </summary>
    public struct SailLayout
    {
        /// <summary>Texture rectangle the mesh covers, 0..1 in UV space.</summary>
        public float U0, V0, U1, V1;

        /// <summary>Width / height of the sail mesh.</summary>
        public float Aspect;

        /// <summary>
        /// Where the cloth is centred, as a fraction of <c>U0..U1</c> /
        /// <c>V0..V1</c>.
        /// </summary>
        public float Cx, Cy;

        /// <summary>
        /// How much of the rectangle is cloth. <c>1</c> means the rectangle is
        /// all cloth.
        /// </summary>
        public float EmblemScale;

        public SailLayout(float u0, float v0, float u1, float v1, float aspect,
                          float cx = 0.5f, float cy = 0.5f, float emblemScale = 1f)
        {
            U0 = u0; V0 = v0; U1 = u1; V1 = v1;
            // A non-positive, tiny or NaN aspect becomes 1. It is not clamped to 0.05.
            Aspect = aspect > 0.05f ? aspect : 1f;
            Cx = cx; Cy = cy;
            // A scale of 0.1 or less becomes 1, the full rectangle.
            EmblemScale = emblemScale > 0.1f ? emblemScale : 1f;
        }

        public static SailLayout Full => new SailLayout(0f, 0f, 1f, 1f, 1f);

        public override string ToString() =>
            $"uv[{U0:0.###},{V0:0.###}..{U1:0.###},{V1:0.###}] aspect {Aspect:0.##} " +
            $"centre ({Cx:0.##},{Cy:0.##}) scale {EmblemScale:0.##}";
    }

    /// <summary>
    /// Paints a design over a sail's source texture. Pure code: no Unity types.
    /// </summary>
    public static class SailRaster
    {
        /// <summary>
        /// <paramref name="src"/> is RGBA32 of srcW by srcH, row 0 at the bottom; the result is
        /// RGBA32 of outW by outH. Inside the layout's rectangle the design replaces the colour,
        /// shaded by the cloth's light and dark relative to its mean; outside it the source stays.
        /// Alpha always comes from the source.
        /// </summary>
        public static byte[] Compose(byte[] src, int srcW, int srcH, int outW, int outH, SailLayout layout, SailDesign d)
        {
            var o = new byte[outW * outH * 4];
            float du = Math.Max(layout.U1 - layout.U0, 1e-6f), dv = Math.Max(layout.V1 - layout.V0, 1e-6f);
            float mean = MeanLight(src, srcW, srcH, layout);
            for (int y = 0; y < outH; y++)
            {
                for (int x = 0; x < outW; x++)
                {
                    float u = (x + 0.5f) / outW, v = (y + 0.5f) / outH;
                    // Nearest source pixel.
                    int si = (Math.Min(srcH - 1, (int)(v * srcH)) * srcW + Math.Min(srcW - 1, (int)(u * srcW))) * 4;
                    int oi = (y * outW + x) * 4;
                    Array.Copy(src, si, o, oi, 4);
                    float px = (u - layout.U0) / du, py = (v - layout.V0) / dv;
                    if (px < 0f || px > 1f || py < 0f || py > 1f) continue;

                    Rgb c = InEmblem(d, layout, px, py) ? d.EmblemColour
                        : InSecond(d.Pattern, px * layout.Aspect, py, layout.Aspect) ? d.Second : d.Main;
                    float shade = mean > 1f ? Light(src, si) / mean : 1f;
                    o[oi] = Shade(c.R, shade);
                    o[oi + 1] = Shade(c.G, shade);
                    o[oi + 2] = Shade(c.B, shade);
                }
            }
            return o;
        }

        private static float Light(byte[] p, int i) => 0.299f * p[i] + 0.587f * p[i + 1] + 0.114f * p[i + 2];

        private static byte Shade(byte c, float shade) => (byte)Math.Min(255, (int)Math.Round(c * shade));

        /// <summary>Mean light of the visible source pixels inside the rectangle.</summary>
        private static float MeanLight(byte[] src, int w, int h, SailLayout l)
        {
            double sum = 0;
            int n = 0;
            for (int y = (int)(l.V0 * h); y < Math.Min(h, (int)Math.Ceiling(l.V1 * h)); y++)
                for (int x = (int)(l.U0 * w); x < Math.Min(w, (int)Math.Ceiling(l.U1 * w)); x++)
                {
                    int i = (y * w + x) * 4;
                    if (src[i + 3] == 0) continue;
                    sum += Light(src, i);
                    n++;
                }
            return n > 0 ? (float)(sum / n) : 0f;
        }

        /// <summary>
        /// Whether the pattern puts the second colour at (x, y): x runs 0..aspect and y 0..1 over
        /// the rectangle, so shapes keep their proportions on a wide or tall sail.
        /// </summary>
        private static bool InSecond(string pattern, float x, float y, float aspect)
        {
            const float w = 0.08f;
            float cx = aspect * 0.5f;
            float diag = (float)Math.Sqrt(1f + aspect * aspect);
            switch (pattern)
            {
                case "stripes": return (int)(x / (aspect / (2 * Math.Max(1, (int)Math.Round(aspect * 3)) + 1))) % 2 == 1;
                case "bands": return y > 1f / 3f && y < 2f / 3f;
                case "chevron": return Math.Abs(y - 0.3f - Math.Abs(x - cx) * 0.6f) < 0.1f;
                case "quartered": return (x < cx) != (y < 0.5f);
                case "border": return Math.Min(Math.Min(x, aspect - x), Math.Min(y, 1f - y)) < w;
                case "cross": return Math.Abs(x - cx) < w || Math.Abs(y - 0.5f) < w;
                case "saltire": return Math.Abs(x - y * aspect) / diag < w || Math.Abs(x + y * aspect - aspect) / diag < w;
                case "diagonal": return y * aspect > x;
                case "checker": return ((int)(x * 4f) + (int)(y * 4f)) % 2 == 1;
                default: return false;
            }
        }

        /// <summary>
        /// Whether the emblem covers (px, py): it is drawn in a square of EmblemSize x 0.12 x
        /// EmblemScale of the height each way from the cloth centre.
        /// </summary>
        private static bool InEmblem(SailDesign d, SailLayout l, float px, float py)
        {
            float r = 0.12f * d.EmblemSize * l.EmblemScale;
            float x = (px - l.Cx) * l.Aspect / r, y = (py - l.Cy) / r;
            if (Math.Abs(x) > 1f || Math.Abs(y) > 1f) return false;
            float ax = Math.Abs(x), rr = x * x + y * y;
            switch (d.Emblem)
            {
                case "raven":   // spread wings and a body
                    return Math.Abs(y - 0.5f * ax) < 0.18f || x * x + (y + 0.15f) * (y + 0.15f) < 0.09f;
                case "wolf":    // a head narrowing to the snout, with two ears
                    return (y > -0.9f && y < 0.4f && ax < (y + 0.9f) * 0.6f) ||
                           (y >= 0.4f && y < 0.95f && Math.Abs(ax - 0.5f) < (0.95f - y) * 0.45f);
                case "serpent": // a winding band
                    return ax < 0.95f && Math.Abs(y - 0.45f * (float)Math.Sin(x * Math.PI * 1.5)) < 0.15f;
                case "sunwheel": // a ring with eight spokes
                    return (rr > 0.56f && rr < 0.9f) ||
                           (rr < 0.9f && (ax < 0.08f || Math.Abs(y) < 0.08f || Math.Abs(x - y) < 0.11f || Math.Abs(x + y) < 0.11f));
                case "valknut": // three interlaced triangle outlines
                    for (int k = 0; k < 3; k++)
                    {
                        double a = Math.PI / 2 + k * 2 * Math.PI / 3;
                        if (TriangleEdge(x - 0.3f * (float)Math.Cos(a), y - 0.3f * (float)Math.Sin(a), 0.6f)) return true;
                    }
                    return false;
                case "hammer":  // handle above a flared head
                    return (ax < 0.12f && y > -0.1f && y < 0.9f) || (y > -0.8f && y <= -0.1f && ax < 0.35f + (-0.1f - y) * 0.5f);
                default: return false;
            }
        }

        /// <summary>On the outline of an upright equilateral triangle of circumradius r around (0, 0).</summary>
        private static bool TriangleEdge(float x, float y, float r)
        {
            float t = Math.Max(-y, Math.Max(0.866f * x + 0.5f * y, -0.866f * x + 0.5f * y));
            return t < r * 0.5f && t > r * 0.5f - 0.12f;
        }
    }
}
