using System.Linq;
using Sailwright.Core;
using Xunit;

namespace Sailwright.Tests
{
  public class RasterTests
  {
    private static readonly Rgb Main = new Rgb(10, 20, 30), Second = new Rgb(200, 100, 50), Mark = new Rgb(1, 2, 3);

    /// <summary>An even grey cloth, so that painted pixels show the design's exact colours.</summary>
    private static byte[] Cloth(int w, int h, byte alpha = 255)
    {
      var p = new byte[w * h * 4];
      for (int i = 0; i < p.Length; i += 4) { p[i] = p[i + 1] = p[i + 2] = 150; p[i + 3] = alpha; }
      return p;
    }

    private static Rgb At(byte[] o, int w, int x, int y)
    {
      int i = (y * w + x) * 4;
      return new Rgb(o[i], o[i + 1], o[i + 2]);
    }

    private static SailDesign Design(string pattern, string emblem = "none", int size = 2) =>
      new SailDesign { Pattern = pattern, Main = Main, Second = Second, Emblem = emblem, EmblemColour = Mark, EmblemSize = size };

    [Fact]
    public void PatternsPutTheirTwoColoursInPlace()
    {
      // Seven upright stripes on a square sail, the first in the main colour.
      byte[] o = SailRaster.Compose(Cloth(8, 8), 8, 8, 70, 10, SailLayout.Full, Design("stripes"));
      Assert.Equal(Main, At(o, 70, 5, 5));
      Assert.Equal(Second, At(o, 70, 15, 5));
      Assert.Equal(Main, At(o, 70, 25, 5));

      // Bands put the second colour across the middle third; solid has none.
      o = SailRaster.Compose(Cloth(8, 8), 8, 8, 10, 30, SailLayout.Full, Design("bands"));
      Assert.Equal(new[] { Main, Second, Main }, new[] { 5, 15, 25 }.Select(y => At(o, 10, 5, y)));
      o = SailRaster.Compose(Cloth(8, 8), 8, 8, 10, 30, SailLayout.Full, Design("solid"));
      Assert.All(new[] { 5, 15, 25 }, y => Assert.Equal(Main, At(o, 10, 5, y)));

      // On a 2:1 sail the quarters still meet at its middle.
      var wide = new SailLayout(0f, 0f, 1f, 1f, 2f);
      o = SailRaster.Compose(Cloth(8, 8), 8, 8, 40, 40, wide, Design("quartered"));
      Assert.Equal(new[] { Main, Second, Second, Main }, new[] { (10, 10), (30, 10), (10, 30), (30, 30) }.Select(p => At(o, 40, p.Item1, p.Item2)));
    }

    [Fact]
    public void EmblemSitsAtTheClothCentreAndGrowsWithItsSize()
    {
      int Covered(byte[] px) => Enumerable.Range(0, 100 * 100).Count(i => At(px, 100, i % 100, i / 100).Equals(Mark));
      byte[] none = SailRaster.Compose(Cloth(8, 8), 8, 8, 100, 100, SailLayout.Full, Design("solid"));
      Assert.Equal(0, Covered(none));

      var offCentre = new SailLayout(0f, 0f, 1f, 1f, 1f, 0.3f, 0.6f);
      byte[] small = SailRaster.Compose(Cloth(8, 8), 8, 8, 100, 100, offCentre, Design("solid", "raven", 1));
      byte[] large = SailRaster.Compose(Cloth(8, 8), 8, 8, 100, 100, offCentre, Design("solid", "raven", 3));
      Assert.Equal(Mark, At(small, 100, 30, 60));
      Assert.Equal(Main, At(small, 100, 50, 50));
      Assert.True(Covered(large) > 4 * Covered(small));
    }

    [Fact]
    public void ClothKeepsItsAlphaAndShadeAndTheRectangleBoundsThePattern()
    {
      byte[] src = Cloth(8, 8, 128);
      // A darker fold down column 3, and a see-through corner.
      for (int y = 0; y < 8; y++) src[(y * 8 + 3) * 4] = src[(y * 8 + 3) * 4 + 1] = src[(y * 8 + 3) * 4 + 2] = 75;
      src[3] = 0;
      var rect = new SailLayout(0.25f, 0.25f, 0.75f, 0.75f, 1f);
      byte[] o = SailRaster.Compose(src, 8, 8, 16, 16, rect, Design("solid"));

      Assert.Equal(0, o[3]);
      Assert.Equal(128, o[(8 * 16 + 8) * 4 + 3]);
      // Outside the rectangle the cloth stays as it was.
      Assert.Equal(new Rgb(150, 150, 150), At(o, 16, 1, 1));
      Assert.Equal(new Rgb(150, 150, 150), At(o, 16, 14, 8));
      // Inside, the main colour is darker on the fold than beside it.
      Assert.True(At(o, 16, 7, 8).R < At(o, 16, 9, 8).R);
      Assert.True(At(o, 16, 9, 8).R >= Main.R);
    }
  }
}
