/*
 * Declares the poise-class and hit-kind enums and a plain armor-piece record.
 */
namespace Talretro.CombatEvolved
{
    enum PoiseClass { Heavy, Medium, Light, Mage }
    enum HitKind { Open, Blocked, Parried }
    struct ArmorPiece { public string Prefab; public int Slot; public float Move, Armor; }
}
