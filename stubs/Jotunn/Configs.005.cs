// Stand-in for the Jotunn library: the namespace of its config types, which the plug-ins import.
namespace Jotunn.Configs
{
    internal static class Namespace { }
}
