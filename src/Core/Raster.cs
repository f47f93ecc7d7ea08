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
        public override bool Equals(object o) => o is Rgb && Equals((Rgb)o);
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
}
