// Stand-in for the Jotunn library: its config, entity and extension namespaces (the plug-ins import them and call none of their members).
namespace Jotunn.Configs
{
    public partial class ItemConfig { }
}

namespace Jotunn.Entities
{
    public partial class CustomItem { }
}

namespace Jotunn.Extensions
{
    public static partial class ConfigFileExtensions { }
}
