namespace Talretro.FlowerVases
{
    // Hints read by the configuration manager for ordering and grouping settings.
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// The configuration manager reads these by name, so the field names must stay as they are.
        /// </summary>
        public int? Order;
        public bool? IsAdvanced;
    }
}
