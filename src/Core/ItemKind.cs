namespace GunPowdered.Core
{
    /// <summary>
    /// What a catalogue entry is. It decides how ItemRegistry builds it: an item cloned from a
    /// vanilla item (Item, Material, Tool, Weapon), a build piece, or a pickable deposit.
    /// </summary>
    public enum ItemKind { Item, Material, Tool, Weapon, Piece, Deposit }
}
