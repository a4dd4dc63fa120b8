namespace Talretro.FoAP
{
    /// <summary>The values of ItemPlan.Kind.</summary>
    internal static class ItemKind
    {
        public const int Weapon = 0;
        public const int Armor = 1;
    }
}
