/*
 * Holds the shared data and small rules the rest of the mod relies on: a catalog of game names and
 * ItemSpec definitions, a noise reaction test, a recipe gate, roll helpers, a seeded generator and
 * the RuleLog tracer. The rule methods get their answer from their arguments alone and only call
 * RuleLog to trace it, so they can be exercised without game objects. RuleLog stays silent until
 * Sink and DebugOn are both set and DebugOn returns true. After that, each trace in this file goes
 * through Due and then Every, two per-key time throttles kept in separate dictionaries, so one key
 * writes at most about once per interval.
 */
using System.Collections.Generic;

namespace GunPowdered.Core
{
    /// <summary>
    /// The string constants are names of existing game items, stations and keys, and the ItemSpec
    /// fields define the mod's own content. The compiler cannot catch a wrong string here.
    /// </summary>
    public static class ItemCatalog
    {
        public const string Workbench = "piece_workbench";
        public const string Forge = "forge";
        public const string BlackForge = "blackforge";
        public const string Wood = "Wood";
        public const string Iron = "Iron";
        public const string Bronze = "Bronze";
        public const string LeatherScraps = "LeatherScraps";
        public const string Resin = "Resin";
        public const string Stone = "Stone";
        /// <summary>
        /// Several field names differ from their strings (Charcoal is "Coal", Sulfur is
        /// "SulfurStone", Flametal is "FlametalNew", Ashwood is "Blackwood"), so search by the
        /// string value when tracing uses.
        /// </summary>
        public const string Charcoal = "Coal";
        public const string Sulfur = "SulfurStone";
        public const string Obsidian = "Obsidian";
        public const string LoxPelt = "LoxPelt";
        public const string SealHide = "SealHide";
        public const string FaderKey = "defeated_fader";
        /// <summary>
        /// Shared by CannonBall and FlametalCannonBall in the same argument slot, so changing it
        /// changes both.
        /// </summary>
        public const int BallStack = 50;
        public const string BlackMetal = "BlackMetal";
        public const string Feathers = "Feathers";
        public const string Chain = "Chain";
        public const string Flametal = "FlametalNew";
        public const string Ashwood = "Blackwood";
        public const string Arbalest = "CrossbowArbalest";
        public const string IronArrow = "ArrowIron";
        public const string Club = "Club";
        public const string Cart = "Cart";
        public const string Grausten = "Grausten";
        public const string Silver = "Silver";
        public const string FineWood = "FineWood";
        public const string Copper = "Copper";
        public const string YggdrasilWood = "YggdrasilWood";
        public const string BlackMarble = "BlackMarble";

        /// <summary>
        /// These raw materials use the shorter constructor with no station or CostLine arguments,
        /// as do BucketFull and the two deposits.
        /// </summary>
        public static readonly ItemSpec BatGuano = new ItemSpec("GP_BatGuano", "Bat Guano", "Dung of cave bats. Rich in nitrates: leach it with water in a Leaching Vat to get saltpeter.", ItemKind.Material, "Resin", 50, 0.5f);
        public static readonly ItemSpec Saltpeter = new ItemSpec("GP_Saltpeter", "Saltpeter", "A white powder leached from bat guano. One part of gunpowder.", ItemKind.Material, "Flint", 50, 0.3f);
        public static readonly ItemSpec Gunpowder = new ItemSpec("GP_Gunpowder", "Gunpowder", "Black powder ground from saltpeter, charcoal and sulfur. Handle with care.", ItemKind.Material, "Coal", 50, 0.3f);
        public static readonly ItemSpec Water = new ItemSpec("GP_Water", "Water", "Fresh water, carried in a bucket.", ItemKind.Material, "Stone", 50, 0.1f);

        public static readonly ItemSpec Bucket = new ItemSpec("GP_Bucket", "Bucket", "A wooden bucket with bronze hoops and a leather rope. Hold it, face water and use it to fill it.", ItemKind.Tool, "KnifeFlint", 1, 1f, Workbench, 1,
            new CostLine(Wood, 8), new CostLine(Bronze, 1), new CostLine(LeatherScraps, 2));

        public static readonly ItemSpec BucketFull = new ItemSpec("GP_BucketFull", "Bucket (full)", "A bucket full of water. It empties into your inventory.", ItemKind.Tool, "KnifeFlint", 1, 3f);

        public static readonly ItemSpec LeachingVat = new ItemSpec("GP_LeachingVat", "Leaching Station", "A stone-filled barrel drips guano water into a cauldron over a hearth. Burns wood for a day, then leaves saltpeter.", ItemKind.Piece, "piece_chest_wood", 1, 0f, Workbench, 1,
            new CostLine(Wood, 30), new CostLine(Stone, 15), new CostLine(Bronze, 6), new CostLine(Resin, 2));

        public static readonly ItemSpec PowderMill = new ItemSpec("GP_PowderMill", "Powder Mill", "A small mill with a slow wheel and barrels. Fill it with Saltpeter, Charcoal and Sulfur: it grinds Gunpowder by itself.", ItemKind.Piece, "piece_workbench", 1, 0f, Workbench, 1,
            new CostLine(Wood, 40), new CostLine(Stone, 20), new CostLine(Bronze, 5));

        public static readonly ItemSpec RainBarrel = new ItemSpec("GP_RainBarrel", "Rain Barrel", "Collects water while it rains. Place it under open sky.", ItemKind.Piece, "piece_chest_wood", 1, 0f, Workbench, 1,
            new CostLine(Wood, 10), new CostLine(Resin, 2), new CostLine(Bronze, 1));

        public static readonly ItemSpec GuanoDeposit = new ItemSpec("GP_GuanoDeposit", "Bat Guano", "A heap of bat guano. Dig it out with a pickaxe.", ItemKind.Deposit, "Pickable_SulfurRock");
        public static readonly ItemSpec SulfurousMud = new ItemSpec("GP_SulfurousMud", "Sulfurous Mud", "Yellow mud that smells of sulfur. Mine it with a pickaxe.", ItemKind.Deposit, "Pickable_SulfurRock");

        /// <summary>
        /// Cost lines that name mod items use the literal id ("GP_Gunpowder"), which must match the
        /// first argument of the matching spec exactly. Because these are strings and not field
        /// references, declaration order does not matter for them.
        /// </summary>
        public static readonly ItemSpec SpikedGrenade = new ItemSpec("GP_SpikedGrenade", "Spiked Grenade", "A clay pot full of gunpowder, studded with spikes. Throw it: it bursts where it lands. Hold it to see the arc.", ItemKind.Weapon, "BombOoze", 20, 0.5f, Workbench, 5,
            new CostLine("GP_Gunpowder", 3), new CostLine(GunPowdered.Core.ItemCatalog.Obsidian, 2), new CostLine(GunPowdered.Core.ItemCatalog.Stone, 2), new CostLine(GunPowdered.Core.ItemCatalog.Resin, 1)).AtStationLevel(3);

        /// <summary>
        /// AtStationLevel is chained onto the new spec and its result is what the field stores, so
        /// it must return an ItemSpec.
        /// </summary>
        public static readonly ItemSpec CannonBall = new ItemSpec("GP_CannonBall", "Iron Cannon Ball", "A cast iron ball. Feed it into the muzzle of a mounted Hand Cannon together with gunpowder. It can be picked up and used again after the shot.", ItemKind.Material, "Iron", BallStack, 3f, Forge, 1,
            new CostLine(Iron, 2)).AtStationLevel(2);

        public static readonly ItemSpec Cannon = new ItemSpec("GP_Cannon", "Hand Cannon", "A heavy cast iron cannon after the old Loshult gun. It cannot be fired in the hand: build a Cannon Stock and mount it there.", ItemKind.Material, "Iron", 1, 20f, Forge, 1,
            new CostLine(Iron, 20), new CostLine(Wood, 5), new CostLine(Resin, 5)).AtStationLevel(2);

        public static readonly ItemSpec CannonStock = new ItemSpec("GP_CannonStock", "Cannon Stock", "A wooden trestle for a Hand Cannon, with the rear support lower than the front. Mount the cannon on it; dismantling gives back the cannon and the wood.", ItemKind.Piece, "piece_chest_wood", 1, 0f, Workbench, 1,
            new CostLine(Wood, 10), new CostLine(Resin, 4));

        public static readonly ItemSpec Musket = new ItemSpec("GP_Musket", "Iron Musket", "A long iron-barrelled gun with a matchlock and a brass-bound stock. Loaded with gunpowder and iron bullets, five shots at a time.", ItemKind.Weapon, "CrossbowArbalest", 1, 4f, Forge, 1,
            new CostLine(Iron, 15), new CostLine(Wood, 10), new CostLine(Bronze, 2)).AtStationLevel(2);

        public static readonly ItemSpec ExplosiveArrow = new ItemSpec("GP_ExplosiveArrow", "Explosive Arrow", "A black metal arrowhead with a bundle of gunpowder tied behind it. It bursts where it hits.", ItemKind.Weapon, "ArrowIron", 50, 0.1f, Forge, 10,
            new CostLine(Wood, 8), new CostLine(BlackMetal, 1), new CostLine(Feathers, 2), new CostLine("GP_Gunpowder", 2)).AtStationLevel(4);

        public static readonly ItemSpec Dynamite = new ItemSpec("GP_Dynamite", "Dynamite", "A metal tube packed with gunpowder and a long fuse. Set it down, then light it with a Torch and get away: it tears holes in rock and ground and wrecks buildings, but hurts creatures only a fifth as much.", ItemKind.Weapon, "Club", 20, 0.5f, Forge, 5,
            new CostLine(Iron, 2), new CostLine("GP_Gunpowder", 5), new CostLine(Resin, 1)).AtStationLevel(2);

        /// <summary>
        /// The costs refer to Dynamite and SpikedGrenade by id. The second chained call adds
        /// FaderKey through AfterGlobalKey on top of the station level.
        /// </summary>
        public static readonly ItemSpec DeepNorthPack = new ItemSpec("GP_DeepNorthPack", "Deep North Dynamite Pack", "Four sticks of dynamite and two spiked grenades strapped together with seal hide. Set it down, light it with a Torch and run: the blast reaches 20 m and breaks even the frozen gammel trolls of the Deep North.", ItemKind.Weapon, "Club", 5, 4f, Forge, 1,
            new CostLine("GP_Dynamite", 4), new CostLine("GP_SpikedGrenade", 2), new CostLine(SealHide, 4)).AtStationLevel(2).AfterGlobalKey(FaderKey);

        /// <summary>
        /// Passes the Cart constant in the slot where the other pieces pass a piece name such as
        /// "piece_chest_wood".
        /// </summary>
        public static readonly ItemSpec MobileCannon = new ItemSpec("GP_MobileCannon", "Mobile Cannon", "A Flametal cannon on an ashwood carriage with big spoked wheels and an elevation crank. One shot is loaded at a time; an Asksvin with a harness can pull it.", ItemKind.Piece, Cart, 1, 0f, Forge, 1,
            new CostLine(Flametal, 20), new CostLine(Ashwood, 30), new CostLine(Iron, 10));

        public static readonly ItemSpec AsksvinHarness = new ItemSpec("GP_AsksvinHarness", "Asksvin Harness", "Leather straps and a chain that hang on an Asksvin's saddle, so the rider can tow a Mobile Cannon.", ItemKind.Material, "Chain", 1, 5f, Workbench, 1,
            new CostLine(LoxPelt, 10), new CostLine(Chain, 3), new CostLine(Flametal, 2), new CostLine(Bronze, 2)).AtStationLevel(2);

        public static readonly ItemSpec FlametalCannonBall = new ItemSpec("GP_FlametalCannonBall", "Flametal Cannon Ball", "A heavy ball cast from flametal. Feed it into the muzzle of a Mobile Cannon (or a Hand Cannon) together with gunpowder. It breaks what an iron ball cannot and can be picked up and used again after the shot.", ItemKind.Material, Flametal, BallStack, 4f, BlackForge, 1,
            new CostLine(Flametal, 4));

        public static readonly ItemSpec Paper = new ItemSpec("GP_Paper", "Paper", "Plain sheets pressed from resin and leather scraps. Wrapped round gunpowder and a bullet they make a cartridge.", ItemKind.Material, "Feathers", 50, 0.05f, Workbench, 1,
            new CostLine(Resin, 2), new CostLine(LeatherScraps, 1));

        public static readonly ItemSpec IronBullet = new ItemSpec("GP_IronBullet", "Iron Bullet", "A small cast iron ball for the Iron Musket. Wrap it with gunpowder in paper to make a cartridge.", ItemKind.Material, "Iron", 50, 0.1f, Forge, 5,
            new CostLine(Iron, 1)).AtStationLevel(2);

        public static readonly ItemSpec PaperCartridge = new ItemSpec("GP_PaperCartridge", "Iron Cartridge", "Gunpowder and an iron bullet wrapped in paper. Load it into the Iron Musket: the bullet flies, the paper burns away in the pan.", ItemKind.Material, "Resin", 50, 0.15f, Workbench, 1,
            new CostLine("GP_Gunpowder", 1), new CostLine("GP_IronBullet", 1), new CostLine("GP_Paper", 1)).AtStationLevel(2);

        public static readonly ItemSpec LeachBarrel = new ItemSpec("GP_LeachBarrel", "Second Leaching Barrel", "A second stone-filled barrel for a Leaching Station nearby: it takes a bigger batch and leaches faster. Leaching Station upgrade 1 (Swamp).", ItemKind.Piece, "piece_chest_wood", 1, 0f, Workbench, 1,
            new CostLine(Wood, 20), new CostLine(Iron, 4), new CostLine(Resin, 4));

        public static readonly ItemSpec SettlingTank = new ItemSpec("GP_SettlingTank", "Settling Tank", "A stone tank where the guano water settles before it reaches the cauldron. Leaching Station upgrade (Mountains).", ItemKind.Piece, "piece_chest_wood", 1, 0f, Workbench, 1,
            new CostLine(Stone, 20), new CostLine(Silver, 4), new CostLine(Obsidian, 4));

        public static readonly ItemSpec BlackMetalBoiler = new ItemSpec("GP_BlackMetalBoiler", "Black Metal-banded Boiler", "A fine wood boiler bound with black metal bands that keeps the brine hot. Leaching Station upgrade (Plains).", ItemKind.Piece, "piece_chest_wood", 1, 0f, Workbench, 1,
            new CostLine(FineWood, 10), new CostLine(BlackMetal, 6));

        public static readonly ItemSpec DvergrDripPipes = new ItemSpec("GP_DvergrDripPipes", "Dvergr Drip Pipes", "Copper pipes in the dvergr style that drip the brine evenly over the stones. Leaching Station upgrade (Mistlands).", ItemKind.Piece, "piece_chest_wood", 1, 0f, Workbench, 1,
            new CostLine(Copper, 6), new CostLine(YggdrasilWood, 10), new CostLine(BlackMarble, 10));

        public static readonly ItemSpec FlametalHeater = new ItemSpec("GP_FlametalHeater", "Flametal Heater", "A glowing flametal heater under the cauldron. Leaching Station upgrade (Ashlands): with all five the station leaches its biggest batch in 5 minutes.", ItemKind.Piece, "piece_chest_wood", 1, 0f, Workbench, 1,
            new CostLine(Flametal, 6), new CostLine(Ashwood, 10));

        public static readonly ItemSpec MillGrindstone = new ItemSpec("GP_MillGrindstone", "Obsidian Grindstone", "A heavy obsidian grindstone on a silver-bound stone base for a Powder Mill nearby: it takes a bigger batch and grinds faster. Powder Mill upgrade (Mountains).", ItemKind.Piece, "piece_chest_wood", 1, 0f, Workbench, 1,
            new CostLine(Stone, 20), new CostLine(Silver, 4), new CostLine(Obsidian, 6));

        public static readonly ItemSpec MillSieve = new ItemSpec("GP_MillSieve", "Dvergr Powder Sieve", "A dvergr sieve of copper mesh in a yggdrasil frame that sorts the ground powder. Powder Mill upgrade (Mistlands).", ItemKind.Piece, "piece_chest_wood", 1, 0f, Workbench, 1,
            new CostLine(Copper, 6), new CostLine(YggdrasilWood, 10), new CostLine(BlackMarble, 6));

        public static readonly ItemSpec MillOven = new ItemSpec("GP_MillOven", "Flametal Drying Oven", "A flametal oven on a grausten table that dries the powder before it is ground; a bright fire burns behind its panes while the mill grinds. Powder Mill upgrade (Ashlands): with all three the mill grinds its biggest batch in 2.5 minutes.", ItemKind.Piece, "piece_chest_wood", 1, 0f, Workbench, 1,
            new CostLine(Flametal, 10), new CostLine(Grausten, 6));

        /// <summary>
        /// Builds a new array on every read, in upgrade order, so callers cannot change shared
        /// state. The result is fixed-size: Add or Remove through IList throws
        /// NotSupportedException.
        /// </summary>
        public static IList<ItemSpec> LeachingExtensions { get { return new[] { LeachBarrel, SettlingTank, BlackMetalBoiler, DvergrDripPipes, FlametalHeater }; } }
        public static IList<ItemSpec> MillExtensions { get { return new[] { MillGrindstone, MillSieve, MillOven }; } }

        /// <summary>
        /// Lists all 33 ItemSpec fields declared above, each exactly once. A new spec field is not
        /// included anywhere that iterates All unless it is also added to this array.
        /// </summary>
        public static IList<ItemSpec> All
        {
            get
            {
                return new[]
                {
                    BatGuano, Saltpeter, Gunpowder, Water, Bucket, BucketFull,
                    LeachingVat, PowderMill, RainBarrel, GuanoDeposit, SulfurousMud,
                    SpikedGrenade, CannonBall, Cannon, CannonStock, Musket, ExplosiveArrow,
                    Dynamite, MobileCannon, AsksvinHarness, FlametalCannonBall, Paper, IronBullet, PaperCartridge,
                    DeepNorthPack,
                    LeachBarrel, SettlingTank, BlackMetalBoiler, DvergrDripPipes, FlametalHeater,
                    MillGrindstone, MillSieve, MillOven
                };
            }
        }
    }

    public static class NoiseRules
    {
        /// <summary>
        /// Radii in the same unit as the distance passed to Reacts; each one is only a threshold
        /// and does nothing on its own.
        /// </summary>
        public const float FuseRadius = 15f;
        public const float StickBlastRadius = 60f;
        public const float PackBlastRadius = 90f;
        public const float MusketShotRadius = 40f;
        public const float CannonShotRadius = 60f;
        public const float MobileCannonShotRadius = 70f;

        public static bool Reacts(float distance, float radius, bool hostile, bool tamed, bool dead, bool hasTarget)
        {
            // A creature reacts only if it is hostile, untamed, alive and not already targeting
            // something, and 0 <= distance <= radius. For example, distance 10 with FuseRadius 15
            // gives true and distance 20 gives false. A negative distance is always false.
            bool result = hostile && !tamed && !dead && !hasTarget && distance >= 0f && distance <= radius;
            // The result is computed before tracing, so turning logging on cannot change it.
            if (RuleLog.Due("NoiseRules.Reacts", 2.0))
            {
                RuleLog.Every("NoiseRules.Reacts", 2.0, "NoiseRules.Reacts(distance=" + distance.ToString() + ", radius=" + radius.ToString() + ", hostile=" + hostile.ToString() + ", tamed=" + tamed.ToString() + ", dead=" + dead.ToString() + ", hasTarget=" + hasTarget.ToString() + "): returns " + result.ToString());
            }
            return result;
        }
    }

    public static class RecipeGate
    {
        /// <summary>
        /// Checks in order: a disabled feature is always false, a null or empty key needs nothing,
        /// and otherwise the callback decides.
        /// </summary>
        public static bool IsOn(bool featureOn, string requiredKey, System.Func<string, bool> hasKey)
        {
            if (RuleLog.Due("RecipeGate.IsOn", 2.0))
            {
                RuleLog.Every("RecipeGate.IsOn", 2.0, "RecipeGate.IsOn(featureOn=" + RuleLog.Shown(featureOn) + ", requiredKey=" + RuleLog.Shown(requiredKey) + ", hasKey=" + RuleLog.Shown(hasKey) + ")");
            }
            if (!featureOn) return false;
            if (string.IsNullOrEmpty(requiredKey))
            {
                if (RuleLog.Due("RecipeGate.IsOn:16", 2.0))
                {
                    RuleLog.Every("RecipeGate.IsOn:16", 2.0, "RecipeGate.IsOn: returns true because string.IsNullOrEmpty(requiredKey) (line 16)");
                }
                return true;
            }
            // A null hasKey counts as not having the key, so a required key with no lookup gives
            // false.
            bool result = hasKey != null && hasKey(requiredKey);
            if (RuleLog.Due("RecipeGate.IsOn:17", 2.0))
            {
                RuleLog.Every("RecipeGate.IsOn:17", 2.0, "RecipeGate.IsOn: returns " + result.ToString() + " (line 17)");
            }
            return result;
        }
    }

    internal static class Roll
    {
        /// <summary>
        /// The caller supplies the uniform roll, so the rule itself stays deterministic. With
        /// probability 0.25, a roll of 0.2 passes and 0.3 fails. A probability of 0 never passes
        /// for rolls &gt;= 0, and 1 passes every roll below 1.
        /// </summary>
        internal static bool Chance(double probability, double roll01)
        {
            if (RuleLog.Due("Roll.Chance", 2.0))
            {
                RuleLog.Every("Roll.Chance", 2.0, "Roll.Chance(probability=" + RuleLog.Shown(probability) + ", roll01=" + RuleLog.Shown(roll01) + ")");
            }
            return roll01 < probability;
        }

        internal static int IntInclusive(int min, int max, double roll01)
        {
            if (RuleLog.Due("Roll.IntInclusive", 2.0))
            {
                RuleLog.Every("Roll.IntInclusive", 2.0, "Roll.IntInclusive(min=" + RuleLog.Shown(min) + ", max=" + RuleLog.Shown(max) + ", roll01=" + RuleLog.Shown(roll01) + ")");
            }
            // Reversed or equal bounds collapse to min instead of producing a negative span.
            if (max <= min)
            {
                if (RuleLog.Due("Roll.IntInclusive:24", 2.0))
                {
                    RuleLog.Every("Roll.IntInclusive:24", 2.0, "Roll.IntInclusive: returns " + min.ToString() + " because max <= min (line 24)");
                }
                return min;
            }
            // Clamps the roll into [0, 1) so the index never reaches max + 1. A roll of exactly
            // 1.0 becomes just below 1.
            double value = roll01 < 0.0 ? 0.0 : (roll01 >= 1.0 ? 0.9999999999 : roll01);
            // Example with min 1, max 3: the span is 3; a roll of 0.5 gives (int)1.5 = 1,
            // returning 2; a roll of 1.0 clamps to 0.9999999999, gives 2.99, and returns 3.
            int result = min + (int)(value * (max - min + 1));
            if (RuleLog.Due("Roll.IntInclusive:27", 2.0))
            {
                RuleLog.Every("Roll.IntInclusive:27", 2.0, "Roll.IntInclusive: returns " + result.ToString() + " (line 27)");
            }
            return result;
        }
    }

    /// <summary>
    /// A deterministic pseudo-random number generator (splitmix64). Given the same seed it produces the
    /// same numbers in the same order on every machine.
    /// </summary>
    internal sealed class SeededRandom
    {
        private const double TwoPow53 = 9007199254740992.0; // 2^53

        /// <summary>
        /// Advanced by every NextRaw call, so each instance gives one fixed sequence and shares
        /// nothing with other instances.
        /// </summary>
        private ulong _state;

        internal SeededRandom(int seed)
        {
            if (RuleLog.Due("SeededRandom.SeededRandom", 2.0))
            {
                RuleLog.Every("SeededRandom.SeededRandom", 2.0, "SeededRandom.SeededRandom(seed=" + RuleLog.Shown(seed) + ")");
            }
            // Spreads the seed through a multiply, so nearby seeds start far apart.
            _state = (ulong)seed * 11400714819323198485UL;
        }

        private ulong NextRaw()
        {
            if (RuleLog.Due("SeededRandom.NextRaw", 2.0))
            {
                RuleLog.Every("SeededRandom.NextRaw", 2.0, "SeededRandom.NextRaw()");
            }
            // Steps the state by a fixed amount and then mixes a copy of it, so the stored state
            // itself stays a simple counter.
            _state += 11400714819323198485UL;
            ulong z = _state;
            z = (z ^ (z >> 30)) * 13787848793156543929UL;
            z = (z ^ (z >> 27)) * 10723151780598845931UL;
            ulong result = z ^ (z >> 31);
            if (RuleLog.Due("SeededRandom.NextRaw:35", 2.0))
            {
                RuleLog.Every("SeededRandom.NextRaw:35", 2.0, "SeededRandom.NextRaw: returns " + result.ToString() + " (line 35)");
            }
            return result;
        }

        /// <summary>A number in [0, 1).</summary>
        internal double NextDouble()
        {
            // Keeps the top 53 bits, which a double holds exactly, and divides by 2^53. The
            // largest result is (2^53 - 1) / 2^53, which is below 1.
            return (NextRaw() >> 11) / TwoPow53;
        }

        /// <summary>A whole number in [0, maxExclusive).</summary>
        internal int Next(int maxExclusive)
        {
            if (RuleLog.Due("SeededRandom.Next", 2.0))
            {
                RuleLog.Every("SeededRandom.Next", 2.0, "SeededRandom.Next(maxExclusive=" + RuleLog.Shown(maxExclusive) + ")");
            }
            // Zero is allowed and always returns 0.
            if (maxExclusive < 0) throw new System.ArgumentOutOfRangeException("maxExclusive", maxExclusive, "must not be negative");
            // Takes the top 31 bits as a fraction of 2^31 and scales it to maxExclusive. For
            // example, with maxExclusive 10, the bits value 2^30 gives (2^30 * 10) >> 31 = 5. The
            // product fits in a ulong because both factors stay below 2^31.
            int result = (int)((((NextRaw() >> 33) * (ulong)maxExclusive)) >> 31);
            if (RuleLog.Due("SeededRandom.Next:55", 2.0))
            {
                RuleLog.Every("SeededRandom.Next:55", 2.0, "SeededRandom.Next: returns " + result.ToString() + " (line 55)");
            }
            return result;
        }
    }

    /// <summary>
    /// A throttled trace channel. Callers test Due or IsOn first so they do not build message
    /// strings while tracing is off.
    /// </summary>
    public static class RuleLog
    {
        /// <summary>
        /// Receives every written message; leaving it null keeps all tracing off.
        /// </summary>
        public static System.Action<string> Sink { get; set; }
        public static System.Func<bool> DebugOn { get; set; }
        /// <summary>
        /// Evaluates DebugOn on every read, so tracing can be switched on and off at run time
        /// without resetting anything.
        /// </summary>
        public static bool On { get { return Sink != null && DebugOn != null && DebugOn(); } }
        public static bool IsOn() { return On; }

        public static void Verbose(string message)
        {
            if (On) Sink(message);
        }

        /// <summary>
        /// Writes only if this key has not written within the given number of seconds. For example,
        /// with seconds 2 and a last write at 1000 ms, a call at 2500 ms returns false and a call
        /// at 3000 ms writes. Sink is called outside the lock.
        /// </summary>
        public static bool Every(string key, double seconds, string message)
        {
            if (!On) return false;
            long now = Clock.ElapsedMilliseconds;
            lock (LastWritten)
            {
                long previous;
                // A key seen for the first time always writes.
                if (LastWritten.TryGetValue(key, out previous) && now - previous < seconds * 1000.0) return false;
                LastWritten[key] = now;
            }
            Sink(message);
            return true;
        }

        /// <summary>
        /// Same test as Every, but it only records the time and returns whether the key is due,
        /// letting callers skip building the message.
        /// </summary>
        public static bool Due(string key, double seconds = 2.0)
        {
            if (!On) return false;
            long now = Clock.ElapsedMilliseconds;
            lock (DueLast)
            {
                long previous;
                if (DueLast.TryGetValue(key, out previous) && now - previous < seconds * 1000.0) return false;
                // Drops every stored time once more than 4000 keys have gathered, so the
                // dictionary cannot grow without limit. Afterwards each key is due again at once.
                if (DueLast.Count > 4000) DueLast.Clear();
                DueLast[key] = now;
            }
            return true;
        }

        /// <summary>
        /// Turns any value into a single-line, length-capped string. Null shows as "null", line
        /// breaks become " | ", and a 200-character value becomes its first 160 characters followed
        /// by "... (200 chars)".
        /// </summary>
        public static string Shown(object value)
        {
            string shown = value == null ? "null" : value.ToString();
            shown = shown.Replace("\r\n", " | ").Replace("\n", " | ").Replace("\r", " | ").Replace("CHECK OFF", "CHECK_OFF");
            if (shown.Length <= 160) return shown;
            return shown.Substring(0, 160) + "... (" + shown.Length + " chars)";
        }

        private static readonly System.Collections.Generic.Dictionary<string, long> LastWritten = new System.Collections.Generic.Dictionary<string, long>();
        /// <summary>
        /// Started once when the class initializes; only differences between its readings matter.
        /// </summary>
        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        private static readonly System.Collections.Generic.Dictionary<string, long> DueLast = new System.Collections.Generic.Dictionary<string, long>();
    }
}
