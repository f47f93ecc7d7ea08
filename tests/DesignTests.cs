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
  }
}
