using Sailwright.Core;
using Xunit;

namespace Sailwright.Tests
{
  public class DesignTests
  {
    [Fact]
    public void FormatParsesBackToTheSameDesign()
    {
      var d = new SailDesign { Pattern = "saltire", Main = new Rgb(1, 2, 3), Emblem = "raven", EmblemSize = 3 };
      Assert.Equal("v1|saltire|#010203|#8B0000|raven|#121212|3", d.Format());
      Assert.True(SailDesign.TryParse(d.Format(), out var back));
      Assert.Equal(d.Format(), back.Format());
    }

    [Fact]
    public void NormaliseFallsBackAndClampsOrRefuses()
    {
      // Unknown names fall back, the size is clamped and a lowercase hex is made upper.
      Assert.Equal("v1|solid|#ABCDEF|#8B0000|none|#121212|3",
        SailDesign.Normalise("v1|zigzag|#abcdef|#8B0000|dragon|#121212|9|extra"));
      // A bad colour, size, version, field count or length means vanilla.
      Assert.Equal("", SailDesign.Normalise("v1|solid|#12|#8B0000|none|#121212|2"));
      Assert.Equal("", SailDesign.Normalise("v1|solid|#F2E6C8|#8B0000|none|#121212|big"));
      Assert.Equal("", SailDesign.Normalise("v2|solid|#F2E6C8|#8B0000|none|#121212|2"));
      Assert.Equal("", SailDesign.Normalise("v1|solid|#F2E6C8"));
      Assert.Equal("", SailDesign.Normalise("v1|solid|#F2E6C8|#8B0000|none|#121212|2|" + new string('x', 60)));
      Assert.Equal("", SailDesign.Normalise(null));
    }

    [Fact]
    public void HexNeedsExactlySixDigits()
    {
      Assert.True(Rgb.TryParse(" #8b0000 ", out var c));
      Assert.Equal("#8B0000", c.Hex);
      Assert.False(Rgb.TryParse("#8B00", out _));
      Assert.False(Rgb.TryParse("#+8B000", out _));
    }

    [Fact]
    public void LayoutIsMeasuredFromTheMesh()
    {
      // A 4 by 3 sail whose two triangles fill the UV rectangle 0.1..0.9 x 0.2..0.8.
      float[] pos = { -2, 0, 0, 2, 0, 0, -2, 3, 0, 2, 3, 0 };
      float[] uv = { 0.1f, 0.2f, 0.9f, 0.2f, 0.1f, 0.8f, 0.9f, 0.8f };
      SailLayout l = SailGeometry.FromMesh(pos, uv, new[] { 0, 2, 1, 1, 2, 3 });
      Assert.Equal((0.1f, 0.2f, 0.9f, 0.8f), (l.U0, l.V0, l.U1, l.V1));
      Assert.Equal(4f / 3f, l.Aspect, 4);
      Assert.Equal((0.5f, 0.5f, 1f), (l.Cx, l.Cy, l.EmblemScale));

      // Cloth on one triangle: the centre moves into it and the emblem shrinks.
      l = SailGeometry.FromMesh(pos, uv, new[] { 0, 2, 1 });
      Assert.Equal(1f / 3f, l.Cx, 4);
      Assert.Equal(0.6f, l.EmblemScale, 4);

      // Too few UVs measure nothing: the whole texture.
      Assert.Equal(SailLayout.Full.ToString(), SailGeometry.FromMesh(pos, new[] { 0f, 0f, 1f, 1f }, new int[0]).ToString());
    }
  }
}
