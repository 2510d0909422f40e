using System.Collections.Generic;

namespace GunPowdered.Core
{
    /// <summary>
    /// One prefab this mod adds: its identity, presentation, and its recipe. A null station
    /// means the item has no recipe of its own.
    /// </summary>
    public sealed class ItemSpec
    {
        /// <summary>
        /// Nothing is checked here; stack, weight and yield are kept as given. The cost array is
        /// stored as passed, not copied, and is empty when no lines are given.
        /// </summary>
        public ItemSpec(
            string id, string name, string description,
            ItemKind kind, string cloneOf,
            int stack = 1, float weight = 0f,
            string station = null, int yield = 1,
            params CostLine[] cost)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose("ItemSpec.ItemSpec(id=" + RuleLog.Shown(id) + ", name=" + RuleLog.Shown(name) + ", description=" + RuleLog.Shown(description) + ", kind=" + RuleLog.Shown(kind) + ", cloneOf=" + RuleLog.Shown(cloneOf) + ", stack=" + RuleLog.Shown(stack) + ", weight=" + RuleLog.Shown(weight) + ", station=" + RuleLog.Shown(station) + ", yield=" + RuleLog.Shown(yield) + ")");
            }
            Id = id;
            Name = name;
            Description = description;
            Kind = kind;
            CloneOf = cloneOf;
            Stack = stack;
            Weight = weight;
            Station = station;
            Yield = yield;
            Cost = cost;
        }

        public string Id { get; }
        public string Name { get; }
        public string Description { get; }
        public ItemKind Kind { get; }
        public string CloneOf { get; }
        public int Stack { get; }
        public float Weight { get; }
        public string Station { get; }
        public int Yield { get; }
        public IList<CostLine> Cost { get; }

        /// <summary>
        /// An empty station counts the same as null, so the item has no recipe.
        /// </summary>
        public bool HasRecipe { get { return !string.IsNullOrEmpty(Station); } }

        /// <summary>The global key that must be set before this item's recipe can be made, or
        /// null when it is made from the start.</summary>
        public string RequiredGlobalKey { get; private set; }

        /// <summary>
        /// This sets the key on this same instance and returns it, so calls chain after the
        /// constructor. An empty key becomes null, meaning the recipe is available from the start.
        /// </summary>
        public ItemSpec AfterGlobalKey(string key)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose("ItemSpec.AfterGlobalKey(key=" + RuleLog.Shown(key) + ")");
            }
            RequiredGlobalKey = string.IsNullOrEmpty(key) ? null : key;
            ItemSpec result = this;
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose(string.Format("ItemSpec.AfterGlobalKey: returns {0} (line 79)", result));
            }
            return result;
        }

        /// <summary>The minimum station level this item needs, never below 1.</summary>
        public int StationLevel { get; private set; } = 1;

        public ItemSpec AtStationLevel(int level)
        {
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose("ItemSpec.AtStationLevel(level=" + RuleLog.Shown(level) + ")");
            }
            // Zero or negative levels become 1, e.g. AtStationLevel(0) leaves 1.
            StationLevel = level < 1 ? 1 : level;
            ItemSpec result = this;
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose(string.Format("ItemSpec.AtStationLevel: returns {0} (line 87)", result));
            }
            return result;
        }
    }
}
