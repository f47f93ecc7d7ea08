// Stand-in for the game's platform layer: only the platform user ID that the admin list holds.
namespace Splatform
{
  public readonly record struct PlatformUserID(string Id)
  {
    public override string ToString() => Id;
  }
}
