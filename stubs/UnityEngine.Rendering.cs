// Stand-in for UnityEngine's textures, materials, shaders, renderers and meshes: plain objects
// that keep their pixels (RGBA32, row 0 at the bottom) and properties, so the plug-in's code runs
// without Unity's renderer. A blit copies a texture's pixels; nothing is drawn on a screen.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
  public enum TextureFormat { RGBA32 = 4 }
  public enum TextureWrapMode { Repeat, Clamp }
  public enum FilterMode { Point, Bilinear, Trilinear }
  public enum RenderTextureFormat { ARGB32 }
  public enum RenderTextureReadWrite { Default, Linear, sRGB }

  public class Texture : Object
  {
    public int width, height, anisoLevel;
    public TextureWrapMode wrapMode;
    public FilterMode filterMode;
    /// <summary>The texture's memory, 4 bytes a pixel; the host reads it to dump a texture.</summary>
    public byte[] pixels;

    internal void Size(int w, int h)
    {
      width = w;
      height = h;
      pixels = new byte[w * h * 4];
    }
  }

  public sealed class Texture2D : Texture
  {
    public Texture2D(int width, int height) { Size(width, height); }
    /// <summary>
    /// The format, mip and linear flags are ignored: every texture here is four bytes a pixel with
    /// no mipmaps.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
    public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height) { }

    public void SetPixelData(byte[] data, int mipLevel)
    {
      if (data.Length != pixels.Length) throw new ArgumentException("SetPixelData: wrong size");
      pixels = (byte[])data.Clone();
    }

    public void SetPixel(int x, int y, Color c)
    {
      int i = (y * width + x) * 4;
      pixels[i] = (byte)Mathf.RoundToInt(c.r * 255f);
      pixels[i + 1] = (byte)Mathf.RoundToInt(c.g * 255f);
      pixels[i + 2] = (byte)Mathf.RoundToInt(c.b * 255f);
      pixels[i + 3] = (byte)Mathf.RoundToInt(c.a * 255f);
    }

    /// <summary>
    /// Does nothing, because SetPixel and SetPixelData already change the pixels; in Unity, Apply
    /// is needed to upload them.
    /// </summary>
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

    public byte[] GetRawTextureData() => pixels;

    /// <summary>Copies a rectangle of RenderTexture.active into this texture at (destX, destY).</summary>
    public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
    {
      RenderTexture rt = RenderTexture.active;
      for (int y = 0; y < (int)source.height; y++)
        Array.Copy(rt.pixels, (((int)source.y + y) * rt.width + (int)source.x) * 4,
          pixels, ((destY + y) * width + destX) * 4, (int)source.width * 4);
    }
  }

  public sealed class RenderTexture : Texture
  {
    public static RenderTexture active;

    public static RenderTexture GetTemporary(int width, int height, int depthBuffer,
      RenderTextureFormat format, RenderTextureReadWrite readWrite)
    {
      var rt = new RenderTexture();
      rt.Size(width, height);
      return rt;
    }

    public static void ReleaseTemporary(RenderTexture rt) => Destroy(rt);
  }

  public static class Graphics
  {
    /// <summary>Copies the source's pixels into the target, nearest pixel when the sizes differ.</summary>
    public static void Blit(Texture source, RenderTexture dest)
    {
      for (int y = 0; y < dest.height; y++)
        for (int x = 0; x < dest.width; x++)
          Array.Copy(source.pixels, ((y * source.height / dest.height) * source.width + x * source.width / dest.width) * 4,
            dest.pixels, (y * dest.width + x) * 4, 4);
    }
  }

  public sealed class Shader : Object
  {
    /// <summary>For the host: a shader the game has loaded.</summary>
    public Shader(string name) { this.name = name; }

    /// <summary>
    /// Only a Shader the host created and has not destroyed can be found; any other name gives
    /// null.
    /// </summary>
    public static Shader Find(string name) => Live.OfType<Shader>().FirstOrDefault(s => s.name == name);
  }

  public sealed class Material : Object
  {
    private readonly Dictionary<string, object> _props = new Dictionary<string, object>();
    public Shader shader { get; }

    public Material(Shader shader) { this.shader = shader; }

    public Material(Material source)
    {
      shader = source.shader;
      name = source.name;
      foreach (var kv in source._props) _props[kv.Key] = kv.Value;
    }

    public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

    private T Get<T>(string key, T fallback) => _props.TryGetValue(key, out object v) ? (T)v : fallback;
    public void SetTexture(string name, Texture t) => _props[name] = t;
    public Texture GetTexture(string name) => Get<Texture>(name, null);
    public void SetTextureScale(string name, Vector2 v) => _props[name + "_ST.scale"] = v;
    public Vector2 GetTextureScale(string name) => Get(name + "_ST.scale", new Vector2(1f, 1f));
    public void SetTextureOffset(string name, Vector2 v) => _props[name + "_ST.offset"] = v;
    public Vector2 GetTextureOffset(string name) => Get(name + "_ST.offset", Vector2.zero);
    public void SetFloat(string name, float v) => _props[name] = v;
    public float GetFloat(string name) => Get(name, 0f);
    public void SetColor(string name, Color c) => _props[name] = c;
    public Color GetColor(string name) => Get(name, Color.white);
  }

  public class Renderer : Component
  {
    public Material sharedMaterial { get; set; }
  }

  public sealed class MeshRenderer : Renderer { }

  public sealed class SkinnedMeshRenderer : Renderer
  {
    public Mesh sharedMesh { get; set; }
  }

  public sealed class MeshFilter : Component
  {
    public Mesh sharedMesh { get; set; }
  }

  public sealed class Mesh : Object
  {
    public Vector3[] vertices { get; set; }
    public Vector2[] uv { get; set; }
    public int[] triangles { get; set; }
    /// <summary>
    /// Settable and true by default here, unlike Unity, where isReadable is read-only.
    /// </summary>
    public bool isReadable { get; set; } = true;
  }
}
