// Stand-in for the game's platform-services namespace (Splatform): src/ResidentConfig.cs imports it but uses none of its types.
namespace Splatform
{
    public static class PlatformManager { }
}
