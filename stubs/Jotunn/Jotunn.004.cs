// Stand-in for the Jotunn library: its config and entity namespaces, which the plug-ins import.
namespace Jotunn.Configs
{
    /// <summary>Settings for a custom item.</summary>
    public partial class ItemConfig { }
}

namespace Jotunn.Entities
{
    /// <summary>A custom item registered with Jotunn.</summary>
    public partial class CustomItem { }
}
