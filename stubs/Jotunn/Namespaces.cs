// Stand-in for the mod toolkit's API and extension namespaces (Jotunn.APIs, Jotunn.Extensions): src imports them but calls no member.
namespace Jotunn.APIs
{
    internal static class Placeholder { }
}

namespace Jotunn.Extensions
{
    internal static class Placeholder { }
}
