namespace GunPowdered.Core
{
    /// <summary>One line of a recipe: an amount of a prefab.</summary>
    public sealed class CostLine
    {
        /// <summary>
        /// Neither value is checked, so a null prefab or a zero or negative amount is kept as
        /// given.
        /// </summary>
        public CostLine(string prefab, int amount)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose("CostLine.CostLine(prefab=" + RuleLog.Shown(prefab) + ", amount=" + RuleLog.Shown(amount) + ")");
            }
            Prefab = prefab;
            Amount = amount;
        }

        public string Prefab { get; }
        public int Amount { get; }
    }
}
