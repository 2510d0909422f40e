namespace GunPowdered.Configuration
{
    using BepInEx.Configuration;
    using GunPowdered.Core;
    using KydlCore.Common;
    using UnityEngine;

    /// <summary>The mod's config.</summary>
    internal static class ModSettings
    {
        /// <summary>
        /// Null until Bind runs; On reads a null entry as on.
        /// </summary>
        public static ConfigEntry<bool> EnableMod;
        public static ConfigEntry<bool> EnableGuano;
        public static ConfigEntry<bool> EnableWater;
        public static ConfigEntry<bool> EnableSaltpeter;
        public static ConfigEntry<bool> EnableSulfur;
        public static ConfigEntry<bool> EnableGunpowder;
        public static ConfigEntry<bool> EnableGrenades;
        public static ConfigEntry<bool> EnableCannon;
        public static ConfigEntry<bool> EnableMusket;
        public static ConfigEntry<bool> EnableExplosiveArrows;
        public static ConfigEntry<bool> EnableDynamite;
        public static ConfigEntry<KeyCode> MusketReloadKey;
        public static ConfigEntry<KeyCode> MusketAimKey;
        public static ConfigEntry<string> MusketAimPad;
        /// <summary>
        /// This holds the name of a game button, not a key. It is limited to PadButtons when bound.
        /// </summary>
        public static ConfigEntry<string> MusketReloadPad;

        /// <summary>The log and save writes get their own switch, default off; the mod writes nothing about what it does while it is off.</summary>
        public static ConfigEntry<bool> DebugLog;

        /// <summary>
        /// The master switch of the mod.  Turning it off makes the mod inert while playing: no effects, no
        /// harness, no placement stop, no spawning; what is already built or worn stays in the world.
        /// </summary>
        public static bool On => EnableMod == null || EnableMod.Value;

        /// <summary>True when the master switch and the given feature's own switch are both on.</summary>
        public static bool FeatureOn(ConfigEntry<bool> ownEnable) => On && (ownEnable == null || ownEnable.Value);

        /// <summary>The bool under Section/Key in the orphan list of the bind, i.e. what was saved there last time: the user's own file from before this rename gave 'Enable Mod' under 'Enable mod'.  True (on) when the file has no such entry.</summary>
        private static bool Old(ConfigFile c, params string[] sectionAndKey)
        {
            // The check keeps the log string from being built at all while the rule log is off.
            if (RuleLog.IsOn()) { ModLog.Verbose("ModSettings.Old(c=" + RuleLog.Shown(c) + ")"); }
            // OrphanedEntries is read by reflection with both public and non-public instance
            // flags, so it is found whatever its access. If the property is missing, or its value
            // is not an IDictionary, orphans stays null, the loop never runs and the method
            // returns true.
            var prop = typeof(ConfigFile).GetProperty("OrphanedEntries",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            var orphans = prop != null ? prop.GetValue(c, null) as System.Collections.IDictionary : null;
            // The strings come in section/key pairs and are tried in the given order; the first
            // pair whose saved value parses as a bool wins. A trailing string without a partner is
            // ignored, and an empty list returns true.
            for (int i = 0; orphans != null && i + 1 < sectionAndKey.Length; i += 2)
            {
                // A new ConfigDefinition is built for each lookup, so Contains finds the saved
                // entry only because ConfigDefinition compares equal by section and key.
                var key = new ConfigDefinition(sectionAndKey[i], sectionAndKey[i + 1]);
                // Orphaned values are kept as raw text. A value that is not a string becomes "",
                // fails TryParse and lets the next pair be tried.
                if (orphans.Contains(key) && bool.TryParse((orphans[key] as string ?? "").Trim(), out var b))
                { if (RuleLog.IsOn()) { ModLog.Verbose("ModSettings.Old: returns " + b + " (line 57)"); } return b; }
            }
            // True matches the default of a fresh install, so a file with none of the old keys
            // starts with the switch on.
            if (RuleLog.IsOn()) { ModLog.Verbose("ModSettings.Old: returns true (line 61)"); } return true;
        }

        /// <summary>
        /// Until this runs every entry is null, and On and FeatureOn read a null entry as on, so
        /// every feature counts as enabled before binding. Returns false when any entry is still
        /// null afterwards.
        /// </summary>
        public static bool Bind(ConfigFile c)
        {
            // The snapshot has to be taken before the first Bind, since every Bind below may add
            // entries to the file.
            string[] before = KydlCore.Common.ConfigTools.Capture(c);
            // Old runs as an argument, so it reads the orphan list before this Bind and before
            // DropRemoved further down. Moving DropRemoved above these binds would drop the saved
            // value first. The default only counts while "Enable Mod" is not yet in the file; once
            // it is saved, the old keys no longer matter. Example: a file holding "Enable mod =
            // false" under General keeps the mod off under the new key.
            EnableMod = c.Bind("General", "Enable Mod", Old(c, "General", "Enable mod", "General", "EnableAll"), ConfigOrder.First("Switches the whole mod on / off while playing. Off: no effects from this mod; things already built stay in the world."));
            EnableGuano = c.Bind("General", "Enable Guano", true, "Bat Guano deposits in caves and swamps. Off: no new deposits; guano already collected stays in your inventory.");
            EnableWater = c.Bind("General", "Enable Water", true, "The Bucket, Water and the Rain Barrel. Off: buckets cannot be filled and barrels stop collecting rain; what you already carry stays.");
            EnableSaltpeter = c.Bind("General", "Enable Saltpeter", true, "The Leaching Vat that turns Bat Guano and Water into Saltpeter. Off: vats do not work; Saltpeter you already have stays.");
            EnableSulfur = c.Bind("General", "Enable Sulfur", true, "Sulfurous Mud deposits in the swamp and the extra Sulfur from Blobs and Oozers. Off: no new deposits and no extra drops.");
            EnableGunpowder = c.Bind("General", "Enable Gunpowder", true, "The Powder Mill and Gunpowder. Off: the mill does nothing; Gunpowder you already have stays.");
            EnableGrenades = c.Bind("General", "Enable Grenades", true, "The Spiked Grenade and its throwing arc. Off: grenades cannot be crafted and no arc is drawn; grenades you already have stay.");
            // This is the same carry-over as Enable Mod. The value saved under the singular
            // "Enable Cannon" becomes the default of "Enable Cannons".
            EnableCannon = c.Bind("General", "Enable Cannons", Old(c, "General", "Enable Cannon"), "Both cannon types: the Hand Cannon with its wooden Cannon Stock and the Cannon Ball, and the Mobile Cannon with the Asksvin Harness. Off: none of them can be crafted or built and mounted cannons do not fire; what you already own or built stays.");
            EnableMusket = c.Bind("General", "Enable Musket", true, "The Iron Musket. Off: muskets cannot be crafted; muskets you already own stay.");
            EnableExplosiveArrows = c.Bind("General", "Enable Explosive Arrows", true, "The Explosive Arrow. Off: explosive arrows cannot be crafted; arrows you already own stay.");
            EnableDynamite = c.Bind("General", "Enable Dynamite", true, "Dynamite. Off: dynamite cannot be crafted; dynamite you already own stays.");
            MusketReloadKey = c.Bind("Musket", "Reload Key", KeyCode.R, "The key that reloads the Iron Musket in your hands: one Cartridge from your backpack goes in every 1.2 s until it holds 5. Pick any key from the list.");
            MusketAimKey = c.Bind("Musket", "Aim Key", KeyCode.Mouse2, "The key that raises the Iron Musket to the shoulder after running (running lowers it to your side); it stays raised until you run again, and it only fires when raised. Default: the mouse wheel button. Pick any key from the list.");
            // AcceptableValueList limits the setting to the names in PadButtons, where "None"
            // stands for no button; both defaults have to stay in that list. PadButtons is a
            // static field, set before any static method of the class runs, so it is filled here
            // although it is declared further down.
            MusketAimPad = c.Bind("Musket", "Aim Gamepad Button", "SecondaryAttack", new ConfigDescription("On a gamepad: the game button that raises the Iron Musket to the shoulder (the button your controller layout gives that game action). Default: Secondary Attack, which does nothing else with the musket. None = no gamepad button. Controller support has not been tested with a real controller.", new AcceptableValueList<string>(PadButtons)));
            MusketReloadPad = c.Bind("Musket", "Reload Gamepad Button", "Use", new ConfigDescription("On a gamepad: the game button that reloads the Iron Musket. Default: Use - it reloads only while you are not looking at something you can use (a door or chest still opens). None = no gamepad button. Controller support has not been tested with a real controller.", new AcceptableValueList<string>(PadButtons)));
            // Off by default, so a normal install writes no detail lines.
            DebugLog = c.Bind("DebugLog", "Enable", false, "Writes detailed lines about everything the mod does to the BepInEx log (for bug reports). Leave off while playing normally.");
            // Runs after the last Bind, so every entry bound here exists. It is handed the
            // snapshot taken before them.
            KydlCore.Common.ConfigTools.ApplyCommaFix(c, before);
            // Keys the mod no longer has are dropped so they stay out of the file.
            KydlCore.Common.ConfigTools.DropRemoved(c);
            // Switching the whole mod on or off is logged where the user sees it in the BepInEx console.
            EnableMod.SettingChanged += (s, e) => ModLog.Info("Config: Enable Mod = " + EnableMod.Value
                + (EnableMod.Value ? ", the mod is on" : ", the mod is inert (no effects)"));
            ModLog.Verbose("Config: bound (Enable Mod " + EnableMod.Value + ", debug log " + DebugLog.Value + ")");
            // Lists every entry bound above. An entry added to Bind belongs in this check as well.
            return EnableMod != null && EnableGuano != null && EnableWater != null && EnableSaltpeter != null
                && EnableSulfur != null && EnableGunpowder != null && EnableGrenades != null && EnableCannon != null
                && EnableMusket != null && EnableExplosiveArrows != null && EnableDynamite != null
                && MusketReloadKey != null && MusketAimKey != null
                && MusketAimPad != null && MusketReloadPad != null && DebugLog != null;
        }

        // ------------------------------------------------------ tunables

        /// <summary>Water one filled bucket puts into the inventory.  10 is an assumption of Claude, not yet confirmed.</summary>
        public static readonly KydlCore.Common.Tunable<int> WaterPerBucket = new KydlCore.Common.Tunable<int>("Water", "WaterPerBucket", 10, 1, 50, "Water units that one filled bucket puts into the inventory (1-50). Assumption of Claude, not yet confirmed by the user.");

        /// <summary>How long the bucket stays filled before the water lands.</summary>
        public static readonly KydlCore.Common.Tunable<float> BucketFillSeconds = new KydlCore.Common.Tunable<float>("Water", "BucketFillSeconds", 1.5f, 0.2f, 10f, "Seconds the bucket stays full before its water lands in the inventory (0.2-10).");

        /// <summary>Rain Barrel capacity.</summary>
        public static readonly KydlCore.Common.Tunable<float> RainBarrelCapacity = new KydlCore.Common.Tunable<float>("Water", "RainBarrelCapacity", 200f, 10f, 1000f, "Water a Rain Barrel holds (10-1000), D-010.");

        /// <summary>Rain collection rate.</summary>
        public static readonly KydlCore.Common.Tunable<float> RainBarrelRatePerMinute = new KydlCore.Common.Tunable<float>("Water", "RainBarrelRatePerMinute", 5f, 0.5f, 100f, "Water a Rain Barrel collects per real-life minute of rain (0.5-100), D-012.");

        /// <summary>Saltpeter batch in / out.</summary>
        public static readonly KydlCore.Common.Tunable<int> VatGuano = new KydlCore.Common.Tunable<int>("Saltpeter", "VatGuano", 10, 1, 50, "Bat Guano per Leaching Vat batch (1-50), D-014.");
        /// <summary>
        /// A default batch takes 10 Bat Guano, 10 Water and 4 Wood and gives 5 Saltpeter. One
        /// filled bucket's default of 10 Water covers exactly one batch.
        /// </summary>
        public static readonly KydlCore.Common.Tunable<int> VatWater = new KydlCore.Common.Tunable<int>("Saltpeter", "VatWater", 10, 1, 50, "Water per Leaching Vat batch (1-50), D-014.");
        public static readonly KydlCore.Common.Tunable<int> VatSaltpeter = new KydlCore.Common.Tunable<int>("Saltpeter", "VatSaltpeter", 5, 1, 50, "Saltpeter one batch gives (1-50), D-014.");
        public static readonly KydlCore.Common.Tunable<int> VatFuel = new KydlCore.Common.Tunable<int>("Saltpeter", "VatFuel", 4, 1, 50, "Wood the Leaching Station hearth burns per batch (1-50), D-024.");
        /// <summary>How long one Leaching Station run takes: a base time of the given real minutes (default 30, one in-game day) that every extension step shortens.</summary>
        public static readonly KydlCore.Common.Tunable<float> VatBaseMinutes = new KydlCore.Common.Tunable<float>("Saltpeter", "VatBaseMinutes", 30f, 1f, 120f, "Real minutes of one Leaching Station run without extensions (1-120; 30 = one in-game day), D-129.");
        /// <summary>
        /// Each step takes this many minutes off VatBaseMinutes. With 30 and 5, one step gives a
        /// 25-minute run and two give 20. A value of 0 leaves every run at the base time.
        /// </summary>
        public static readonly KydlCore.Common.Tunable<float> VatMinutesPerStep = new KydlCore.Common.Tunable<float>("Saltpeter", "VatMinutesPerStep", 5f, 0f, 30f, "Minutes each extension step takes off a run (0-30; 5 makes the last step 5 min), D-129.");

        /// <summary>Gunpowder batch mix and output.</summary>
        public static readonly KydlCore.Common.Tunable<int> MillSaltpeter = new KydlCore.Common.Tunable<int>("Gunpowder", "MillSaltpeter", 3, 1, 50, "Saltpeter per Powder Mill base batch (1-50), D-014 / D-137.");
        /// <summary>
        /// A default base batch takes 3 Saltpeter, 1 Charcoal and 1 Sulfur and gives 5 Gunpowder.
        /// </summary>
        public static readonly KydlCore.Common.Tunable<int> MillCharcoal = new KydlCore.Common.Tunable<int>("Gunpowder", "MillCharcoal", 1, 1, 50, "Charcoal per Powder Mill base batch (1-50), D-014 / D-137.");
        public static readonly KydlCore.Common.Tunable<int> MillSulfur = new KydlCore.Common.Tunable<int>("Gunpowder", "MillSulfur", 1, 1, 50, "Sulfur per Powder Mill base batch (1-50), D-014 / D-137.");
        public static readonly KydlCore.Common.Tunable<int> MillYield = new KydlCore.Common.Tunable<int>("Gunpowder", "MillYield", 5, 1, 50, "Gunpowder one base batch gives (1-50), D-014 / D-137.");
        /// <summary>How long one Powder Mill grinding takes: a base time of the given real minutes (default 10) that every extension step shortens.</summary>
        public static readonly KydlCore.Common.Tunable<float> MillBaseMinutes = new KydlCore.Common.Tunable<float>("Gunpowder", "MillBaseMinutes", 10f, 1f, 60f, "Real minutes of one Powder Mill grinding without extensions (1-60), D-137.");
        /// <summary>
        /// Same rule as the vat: with 10 and 2.5, one extension gives a 7.5-minute grinding and two
        /// give 5.
        /// </summary>
        public static readonly KydlCore.Common.Tunable<float> MillMinutesPerStep = new KydlCore.Common.Tunable<float>("Gunpowder", "MillMinutesPerStep", 2.5f, 0f, 20f, "Minutes each Powder Mill extension takes off a grinding (0-20; 2.5 makes the last step 2.5 min), D-137.");

        /// <summary>One refill time for all the natural deposits the user asked about (guano, sulfurous mud): back to full in this many in-game days.</summary>
        public static readonly KydlCore.Common.Tunable<float> DepositRefillDays = new KydlCore.Common.Tunable<float>("Deposits", "DepositRefillDays", 2f, 0.1f, 30f, "In-game days until an emptied Bat Guano or Sulfurous Mud deposit is full again (0.1-30), D-154.");

        /// <summary>Sulfurous Mud around a swamp geyser: this many deposits around each FireHole that comes into being.</summary>
        public static readonly KydlCore.Common.Tunable<int> MudPerGeyser = new KydlCore.Common.Tunable<int>("Sulfur", "MudPerGeyser", 2, 0, 6, "Sulfurous Mud deposits placed around each swamp geyser (FireHole) when it is created (0-6). Assumption of Claude, not yet confirmed by the user.");

        /// <summary>Sulfurous Mud beside a Draugr pile: this many deposits around the pile outside each sunken crypt.</summary>
        public static readonly KydlCore.Common.Tunable<int> MudPerDraugrPile = new KydlCore.Common.Tunable<int>("Sulfur", "MudPerDraugrPile", 1, 0, 4, "Sulfurous Mud deposits placed in the water next to each Draugr pile outside sunken crypts (0-4). Assumption of Claude, not yet confirmed by the user.");

        /// <summary>Bat Guano per Bat Swamp area per zone: a 50 x 50 swamp area is 121 zones, so 0.05 is about six guano deposits per area in the user's estimate.  A fraction is a chance.</summary>
        public static readonly KydlCore.Common.Tunable<float> SwampGuanoPerZone = new KydlCore.Common.Tunable<float>("Guano", "SwampGuanoPerZone", 0.05f, 0f, 2f, "Bat Guano deposits per world zone inside a Bat Swamp area (0-2, a fraction is a chance). Approximation of the user's per-area chance (D-016), to be tuned in game.");

        /// <summary>Chance that a killed Blob / Oozer drops sulfur (0-1).</summary>
        public static readonly KydlCore.Common.Tunable<float> KillSulfurChance = new KydlCore.Common.Tunable<float>("Sulfur", "KillSulfurChance", 0.1f, 0f, 1f, "Chance that a killed Blob or Oozer drops sulfur (0-1), D-016.");

        /// <summary>Chance that a killed Writhan drops sulfur (3-5) (0-1).</summary>
        public static readonly KydlCore.Common.Tunable<float> WrithanSulfurChance = new KydlCore.Common.Tunable<float>("Sulfur", "WrithanSulfurChance", 0.2f, 0f, 1f, "Chance that a killed Writhan drops 3-5 sulfur (0-1), D-146.");

        /// <summary>CannonRange is the game's flat-Distance parameter: the ball's speed is the one that flies this far on flat ground at CannonPitch, whatever was aimed at, and CannonMinRange is the nearest a spot may be (vanilla ballista style).</summary>
        public static readonly KydlCore.Common.Tunable<float> CannonRange = new KydlCore.Common.Tunable<float>("Cannon", "CannonRange", 30f, 5f, 80f, "Farthest aimed spot in metres (5-80). The ball's speed is the one that carries it this far on flat ground at the stock's tilt (D-052).");

        /// <summary>Nearest aimed spot in metres (the game's m_minDistance style).  3 is an assumption of Claude, not yet confirmed.</summary>
        public static readonly KydlCore.Common.Tunable<float> CannonMinRange = new KydlCore.Common.Tunable<float>("Cannon", "CannonMinRange", 3f, 1f, 20f, "Nearest aimed spot in metres (1-20).");

        /// <summary>The stock's own tilt: the rear trestle is 4 cm lower than the front one.  The ball's whole speed comes from this tilt and CannonRange; CannonGravity is the flight's gravity.</summary>
        public static readonly KydlCore.Common.Tunable<float> CannonPitch = new KydlCore.Common.Tunable<float>("Cannon", "CannonPitch", 9.46f, 2f, 45f, "The stock's own tilt in degrees (2-45): the rear trestle is 4 cm lower than the front one (D-052); with the range it sets the ball speed.");
        /// <summary>
        /// If the speed is derived as the CannonRange summary says, v = √(R·g / sin 2θ). At the
        /// defaults of 30 m, 10 and 9.46° that gives √(300 / 0.324) ≈ 30.4 m/s. Changing gravity
        /// then changes the speed and the flight time, not the flat-ground range. The flight lasts
        /// 2·v·sin θ / g ≈ 1.0 s, well inside CannonMaxFlightSeconds' 8.
        /// </summary>
        public static readonly KydlCore.Common.Tunable<float> CannonGravity = new KydlCore.Common.Tunable<float>("Cannon", "CannonGravity", 10f, 1f, 30f, "Gravity of the ball in flight, m/s per second (1-30).");

        /// <summary>Damages per projectile.</summary>
        public static readonly KydlCore.Common.Tunable<float> CannonBlunt = new KydlCore.Common.Tunable<float>("Cannon", "CannonBlunt", 70f, 0f, 1000f, "Blunt damage of the ball (0-1000, D-107).");
        public static readonly KydlCore.Common.Tunable<float> CannonPickaxe = new KydlCore.Common.Tunable<float>("Cannon", "CannonPickaxe", 150f, 0f, 2000f, "Pickaxe damage of the ball against stone, rocks and walls (0-2000, D-108).");
        /// <summary>
        /// Over the 5 s burn this comes to 50 fire damage at the default.
        /// </summary>
        public static readonly KydlCore.Common.Tunable<float> CannonFire = new KydlCore.Common.Tunable<float>("Cannon", "CannonFire", 10f, 0f, 100f, "Fire damage per second of the burning the ball sets, for 5 s (0-100, D-107).");
        /// <summary>What one passed target costs the ball (about half of every foe).</summary>
        public static readonly KydlCore.Common.Tunable<float> CannonPassFactor = new KydlCore.Common.Tunable<float>("Cannon", "CannonPassFactor", 0.5f, 0f, 1f, "Share of speed and damage the ball keeps after passing a tree or creature (0-1, D-053 addendum: 'maybe 50% less').");
        /// <summary>The recoil pushback is a parameter (the game's own recoil pushback; 4 is the settled default).</summary>
        public static readonly KydlCore.Common.Tunable<float> CannonRecoil = new KydlCore.Common.Tunable<float>("Cannon", "CannonRecoil", 4f, 0f, 20f, "Push back on the player who fires (0-20, the game's recoil pushback).");
        public static readonly KydlCore.Common.Tunable<float> CannonLoadSeconds = new KydlCore.Common.Tunable<float>("Cannon", "CannonLoadSeconds", 4f, 0.5f, 20f, "Seconds the loading at the muzzle takes (0.5-20, D-053).");
        public static readonly KydlCore.Common.Tunable<float> CannonFuseSeconds = new KydlCore.Common.Tunable<float>("Cannon", "CannonFuseSeconds", 0.4f, 0.1f, 5f, "Seconds from lighting the fuse to the shot (0.1-5, D-052 addendum).");
        public static readonly KydlCore.Common.Tunable<float> CannonPowderPerShot = new KydlCore.Common.Tunable<float>("Cannon", "CannonPowderPerShot", 1f, 1f, 20f, "Gunpowder used by one load (1-20, whole numbers).");
        /// <summary>The short line from the shot direction in metres: 0 = no line.</summary>
        public static readonly KydlCore.Common.Tunable<float> CannonPreviewMeters = new KydlCore.Common.Tunable<float>("Cannon", "CannonPreviewMeters", 4f, 0f, 30f, "Length of the short aiming line from the muzzle in metres (0-30; 0 = no line).");
        /// <summary>Safety: a ball still in the air after this many seconds drops where it is.</summary>
        public static readonly KydlCore.Common.Tunable<float> CannonMaxFlightSeconds = new KydlCore.Common.Tunable<float>("Cannon", "CannonMaxFlightSeconds", 8f, 1f, 30f, "A ball still in the air after this many seconds drops where it is (1-30).");

        public static readonly KydlCore.Common.Tunable<float> IronBallPierce = new KydlCore.Common.Tunable<float>("CannonBalls", "IronBallPierce", 30f, 0f, 1000f, "Pierce damage of the Iron Cannon Ball (0-1000, D-145).");
        public static readonly KydlCore.Common.Tunable<float> IronBallToolTier = new KydlCore.Common.Tunable<float>("CannonBalls", "IronBallToolTier", 2f, 0f, 10f, "Tool tier of the Iron Cannon Ball (0-10); 2 = bronze, so the swamp's ancient trees can be broken too (D-145).");
        public static readonly KydlCore.Common.Tunable<float> FlametalBallPierce = new KydlCore.Common.Tunable<float>("CannonBalls", "FlametalBallPierce", 50f, 0f, 2000f, "Pierce damage of the Flametal Cannon Ball (0-2000, D-145).");
        /// <summary>
        /// Tiers count upward. The iron ball at 2 breaks what bronze tools break, and the flametal
        /// ball at 5 reaches further.
        /// </summary>
        public static readonly KydlCore.Common.Tunable<float> FlametalBallToolTier = new KydlCore.Common.Tunable<float>("CannonBalls", "FlametalBallToolTier", 5f, 0f, 10f, "Tool tier of the Flametal Cannon Ball (0-10); 5 = the Ashlands fortresses (D-107, D-145).");

        /// <summary>The gamepad buttons the musket settings accept.  Controller support has not been tested with a real controller.</summary>
        public static readonly string[] PadButtons = new[] { "SecondaryAttack", "Use", "Hide", "Sit", "Crouch", "Jump", "Run", "Inventory", "None" };

        /// <summary>Demonstrates a tunable: Float with range and description, per-feature Section (here 'Example').  Dev-facing value.</summary>
        public static readonly KydlCore.Common.Tunable<float> ExampleSpeed = new KydlCore.Common.Tunable<float>("Example", "ExampleSpeed", 1f, 0f, 10f, "Example dev-only value (0-10, with a range as PROJECT_RULES 11 asks): replace or remove. Read it with ModSettings.ExampleSpeed.Value.");

        // ------------------------------------------------------------------- dynamite

        /// <summary>The dynamite's blast: radius in m, damage by type, the material the blast breaks (tool tier, the game's own tier list), the round hole in the ground and the fire it sets on creatures.  Values are estimates of the user's, in game they decide.</summary>
        public static readonly KydlCore.Common.Tunable<float> DynamiteRadius = new KydlCore.Common.Tunable<float>("Dynamite", "DynamiteRadius", 4f, 1f, 12f, "Radius of the blast in m (1-12).");
        /// <summary>
        /// One value serves each of blunt, chop and pickaxe. Creatures take 20 %, which is 20 of
        /// each at the default, plus 5 × 5 = 25 from the DynamiteCreatureFire burn.
        /// </summary>
        public static readonly KydlCore.Common.Tunable<float> DynamiteDamage = new KydlCore.Common.Tunable<float>("Dynamite", "DynamiteDamage", 100f, 0f, 2000f, "Damage of the blast to buildings, rocks, trees and ore deposits, each of blunt, chop and pickaxe (0-2000); creatures take 20 % of it.");
        public static readonly KydlCore.Common.Tunable<int> DynamiteToolTier = new KydlCore.Common.Tunable<int>("Dynamite", "DynamiteToolTier", 2, 0, 6, "The toughest material the blast breaks, as the game's tool tier (0-6; 2 = what an iron pickaxe breaks).");
        /// <summary>
        /// This is a radius, not a width: 1.25 gives a hole about 2.5 m across.
        /// </summary>
        public static readonly KydlCore.Common.Tunable<float> DynamiteCraterRadius = new KydlCore.Common.Tunable<float>("Dynamite", "DynamiteCraterRadius", 1.25f, 0.25f, 5f, "Radius of the round hole in the ground in m (0.25-5; 1.25 = about 2.5 m wide).");
        /// <summary>
        /// Depth doubles as reach. With 3, a stick more than 3 m above the ground leaves no hole.
        /// </summary>
        public static readonly KydlCore.Common.Tunable<float> DynamiteCraterDepth = new KydlCore.Common.Tunable<float>("Dynamite", "DynamiteCraterDepth", 3f, 0.1f, 5f, "Depth of the hole in m, measured from the ground under the stick; also how far below the stick the ground can lie and still be dug (0.1-5, D-182).");
        public static readonly KydlCore.Common.Tunable<float> DynamiteCreatureFire = new KydlCore.Common.Tunable<float>("Dynamite", "DynamiteCreatureFire", 5f, 0f, 100f, "Fire damage per second of the burning the blast sets on creatures, for 5 s, on top of their 20 % share (0-100, D-107).");

        // ------------------------------------------ deep north dynamite pack

        /// <summary>The Deep North Dynamite Pack's blast: about 20 m all around; pickaxe damage to rock, ore and walls; blunt and chop damage to buildings and trees, of which creatures take 20 %; a round ground hole.</summary>
        public static readonly KydlCore.Common.Tunable<float> PackRadius = new KydlCore.Common.Tunable<float>("Dynamite", "PackRadius", 20f, 1f, 40f, "Radius of the Deep North Dynamite Pack's blast in m (1-40): everything in it is hit.");
        public static readonly KydlCore.Common.Tunable<float> PackPickaxe = new KydlCore.Common.Tunable<float>("Dynamite", "PackPickaxe", 500f, 0f, 5000f, "Pickaxe damage of the pack to rock, ore and walls (0-5000).");
        /// <summary>
        /// Creatures take 20 % of this, 80 at the default, plus 30 × 5 = 150 from the pack's burn.
        /// </summary>
        public static readonly KydlCore.Common.Tunable<float> PackDamage = new KydlCore.Common.Tunable<float>("Dynamite", "PackDamage", 400f, 0f, 5000f, "Blunt and chop damage of the pack to buildings and trees (0-5000); creatures take 20 % of it.");
        public static readonly KydlCore.Common.Tunable<int> PackToolTier = new KydlCore.Common.Tunable<int>("Dynamite", "PackToolTier", 6, 0, 10, "The toughest material the pack breaks, as the game's tool tier (0-10; 6 = the Deep North's gammel trolls).");
        /// <summary>
        /// Over the 5 s burn this comes to 150 fire damage at the default, on top of the 20 %
        /// share.
        /// </summary>
        public static readonly KydlCore.Common.Tunable<float> PackCreatureFire = new KydlCore.Common.Tunable<float>("Dynamite", "PackCreatureFire", 30f, 0f, 200f, "Fire damage per second of the burning the pack sets on creatures, for 5 s, on top of their 20 % share (0-200).");
        /// <summary>The pack's hole in the ground (asked by the user - deeper than the stick's, the pack goes deep into the ground; 5 m / 5 m is an estimate of Claude's, the user decides in game).</summary>
        public static readonly KydlCore.Common.Tunable<float> PackCraterRadius = new KydlCore.Common.Tunable<float>("Dynamite", "PackCraterRadius", 5f, 0.25f, 10f, "Radius of the pack's hole in the ground in m (0.25-10).");
        /// <summary>
        /// As with the stick, depth also limits how far below the pack the ground may lie. With 5,
        /// a pack more than 5 m above the ground digs nothing.
        /// </summary>
        public static readonly KydlCore.Common.Tunable<float> PackCraterDepth = new KydlCore.Common.Tunable<float>("Dynamite", "PackCraterDepth", 5f, 0.1f, 10f, "Depth of the pack's hole in m, measured from the ground under the pack; also how far below the pack the ground can lie and still be dug (0.1-10, D-182).");

        /// <summary>The Explosive Arrow is a vanilla arrow with a burst laid over the hit.  Pierce, radius, blunt and fire are the mod's estimates, Assumption of Claude (not confirmed by the game user); the bow's own damage is added on a direct hit.</summary>
        public static readonly KydlCore.Common.Tunable<float> ExplosiveArrowPierce = new KydlCore.Common.Tunable<float>("ExplosiveArrows", "ExplosiveArrowPierce", 30f, 0f, 500f, "Pierce damage of a direct hit (0-500); the bow's own damage is added as with any arrow.");
        public static readonly KydlCore.Common.Tunable<float> ExplosiveArrowRadius = new KydlCore.Common.Tunable<float>("ExplosiveArrows", "ExplosiveArrowRadius", 3f, 0.5f, 10f, "Radius of the burst on impact in m (0.5-10).");
        public static readonly KydlCore.Common.Tunable<float> ExplosiveArrowBlunt = new KydlCore.Common.Tunable<float>("ExplosiveArrows", "ExplosiveArrowBlunt", 20f, 0f, 500f, "Blunt damage of the burst (0-500): creatures (with their armour), buildings, trees and rocks take it like any other damage.");
        public static readonly KydlCore.Common.Tunable<float> ExplosiveArrowFire = new KydlCore.Common.Tunable<float>("ExplosiveArrows", "ExplosiveArrowFire", 5f, 0f, 100f, "Fire damage of the burst (0-500).");

        /// <summary>The Spiked Grenade's flight and blast.  Speed, radius and the damage values are the mod's estimates (Assumption of Claude, not confirmed by the game user); the arc's gravity is the vanilla bombs' 10, as for the cannon ball.</summary>
        public static readonly KydlCore.Common.Tunable<float> GrenadeSpeed = new KydlCore.Common.Tunable<float>("Grenades", "GrenadeSpeed", 12f, 4f, 30f, "Throw speed in m/s (4-30). 12 m/s with gravity 10 lands about 15 m away on flat ground at the best angle (D-047).");
        /// <summary>
        /// The best flat-ground reach is v² / g, at 45°: 12² / 10 = 14.4 m with the defaults.
        /// Raising gravity or lowering speed shortens every throw.
        /// </summary>
        public static readonly KydlCore.Common.Tunable<float> GrenadeGravity = new KydlCore.Common.Tunable<float>("Grenades", "GrenadeGravity", 10f, 1f, 30f, "Gravity of the grenade in flight, m/s per second (1-30), like the vanilla bombs.");
        /// <summary>
        /// The same time bounds the drawn arc, so a longer fuse also lengthens the preview.
        /// </summary>
        public static readonly KydlCore.Common.Tunable<float> GrenadeFuseSeconds = new KydlCore.Common.Tunable<float>("Grenades", "GrenadeFuseSeconds", 8f, 1f, 20f, "Seconds after which a grenade that hit nothing bursts in the air (1-20); the drawn arc is followed for the same time.");
        /// <summary>
        /// One value sets both the damage reach and the landing ring, so the ring shows the area
        /// that is hit.
        /// </summary>
        public static readonly KydlCore.Common.Tunable<float> GrenadeRadius = new KydlCore.Common.Tunable<float>("Grenades", "GrenadeRadius", 4f, 1f, 10f, "Blast radius in metres (1-10); also the size of the landing ring.");
        public static readonly KydlCore.Common.Tunable<float> GrenadeBlunt = new KydlCore.Common.Tunable<float>("Grenades", "GrenadeBlunt", 50f, 0f, 500f, "Blunt damage of the blast (0-500).");
        public static readonly KydlCore.Common.Tunable<float> GrenadePierce = new KydlCore.Common.Tunable<float>("Grenades", "GrenadePierce", 30f, 0f, 500f, "Pierce damage of the spikes (0-500).");
        /// <summary>
        /// Over the 5 s burn this comes to 25 fire damage at the default.
        /// </summary>
        public static readonly KydlCore.Common.Tunable<float> GrenadeFire = new KydlCore.Common.Tunable<float>("Grenades", "GrenadeFire", 5f, 0f, 100f, "Fire damage per second of the burning the blast sets, for 5 s (0-100, D-107).");
        public static readonly KydlCore.Common.Tunable<float> GrenadePickaxe = new KydlCore.Common.Tunable<float>("Grenades", "GrenadePickaxe", 20f, 0f, 500f, "Pickaxe damage of the blast to rock and ore (0-500; the dynamite has 100).");
        /// <summary>
        /// This is kept below the dynamite's default tier of 2, so a grenade only chips material up
        /// to tier 1.
        /// </summary>
        public static readonly KydlCore.Common.Tunable<int> GrenadeToolTier = new KydlCore.Common.Tunable<int>("Grenades", "GrenadeToolTier", 1, 0, 6, "The toughest rock or ore the blast chips, as the game's tool tier (0-6; 1 = below the dynamite's 2).");
        public static readonly KydlCore.Common.Tunable<float> GrenadeCraterRadius = new KydlCore.Common.Tunable<float>("Grenades", "GrenadeCraterRadius", 1f, 0.25f, 4f, "Radius of the grenade's hole in the ground in m (0.25-4).");
        /// <summary>
        /// Depth also limits how far below the burst the ground may lie. At the default, a grenade
        /// bursting more than 1.5 m above the ground leaves no hole.
        /// </summary>
        public static readonly KydlCore.Common.Tunable<float> GrenadeCraterDepth = new KydlCore.Common.Tunable<float>("Grenades", "GrenadeCraterDepth", 1.5f, 0.1f, 4f, "Depth of the grenade's hole in m, measured from the ground under the burst; also how far below the burst the ground can lie and still be dug (0.1-4).");
        public static readonly KydlCore.Common.Tunable<float> GrenadeRecoil = new KydlCore.Common.Tunable<float>("Grenades", "GrenadeRecoil", 1f, 0f, 10f, "Push back on the thrower when the grenade leaves the hand (0-10, the game's own recoil pushback).");

        /// <summary>The grenade's aiming controls (user decision: the changing landing spot while the button is held; the mouse does it).  1 mouse unit is one degree of camera turn at the game's mouse sensitivity - the factors are defaults to play with, the ranges decide the extremes.</summary>
        public static readonly KydlCore.Common.Tunable<float> GrenadeAimMetersPerUnit = new KydlCore.Common.Tunable<float>("Grenades", "GrenadeAimMetersPerUnit", 0.5f, 0.05f, 5f, "Metres the landing spot moves farther (mouse up) or nearer (mouse down) per unit of mouse movement while aiming (0.05-5). One unit is one degree of camera turn at the game's mouse sensitivity.");
        public static readonly KydlCore.Common.Tunable<float> GrenadeAimDegreesPerUnit = new KydlCore.Common.Tunable<float>("Grenades", "GrenadeAimDegreesPerUnit", 1f, 0.1f, 5f, "Degrees the landing spot swings right (mouse right) or left (mouse left) per unit of mouse movement while aiming (0.1-5).");
        public static readonly KydlCore.Common.Tunable<float> GrenadeAimMinDistance = new KydlCore.Common.Tunable<float>("Grenades", "GrenadeAimMinDistance", 2f, 0.5f, 15f, "Nearest landing spot while aiming, in metres from the thrower (0.5-15).");
        /// <summary>
        /// The throw speed still caps the real reach: 12² / 10 = 14.4 m on flat ground at the
        /// defaults, just under this 15.
        /// </summary>
        public static readonly KydlCore.Common.Tunable<float> GrenadeAimMaxDistance = new KydlCore.Common.Tunable<float>("Grenades", "GrenadeAimMaxDistance", 15f, 5f, 30f, "Farthest landing spot while aiming, in metres from the thrower (5-30); the throw speed decides how far a grenade can really go (about 14 m at 12 m/s).");
        /// <summary>
        /// The limit applies to each side, so 60 allows a 120-degree arc in all. At one degree per
        /// mouse unit the edge is 60 units from straight ahead.
        /// </summary>
        public static readonly KydlCore.Common.Tunable<float> GrenadeAimMaxSide = new KydlCore.Common.Tunable<float>("Grenades", "GrenadeAimMaxSide", 60f, 10f, 180f, "How far the landing spot may swing to either side of the way the thrower faces, in degrees (10-180).");

        /// <summary>The Mobile Cannon's handling ('capable of moving at a good speed, maybe 3 or 4 meters per second'; takes stamina).  Values are estimates of the user's unless noted; in-game working set, final values stay with the user.</summary>
        public static readonly KydlCore.Common.Tunable<float> MobileCannonPullSpeed = new KydlCore.Common.Tunable<float>("MobileCannon", "MobileCannonPullSpeed", 3.5f, 1f, 10f, "Fastest a player walks while moving the Mobile Cannon by hand, in m/s (1-10; user: about 3-4).");
        /// <summary>
        /// At zero stamina the player lets go of the cannon; a value of 0 makes moving it by hand
        /// cost nothing.
        /// </summary>
        public static readonly KydlCore.Common.Tunable<float> MobileCannonPullStamina = new KydlCore.Common.Tunable<float>("MobileCannon", "MobileCannonPullStamina", 6f, 0f, 50f, "Stamina per second a player uses while moving the Mobile Cannon by hand (0-50); at no stamina the player lets go.");
        /// <summary>
        /// The default span runs from -5 to 25, which is 30 degrees. At one degree per wheel notch
        /// that is 30 notches from end to end.
        /// </summary>
        public static readonly KydlCore.Common.Tunable<float> MobileCannonMinPitch = new KydlCore.Common.Tunable<float>("MobileCannon", "MobileCannonMinPitch", -5f, -20f, 0f, "Lowest barrel elevation in degrees (-20-0).");
        public static readonly KydlCore.Common.Tunable<float> MobileCannonMaxPitch = new KydlCore.Common.Tunable<float>("MobileCannon", "MobileCannonMaxPitch", 25f, 5f, 45f, "Highest barrel elevation in degrees (5-45).");
        public static readonly KydlCore.Common.Tunable<float> MobileCannonPitchStep = new KydlCore.Common.Tunable<float>("MobileCannon", "MobileCannonPitchStep", 1f, 0.25f, 5f, "Degrees of elevation per mouse-wheel notch on the crank (0.25-5).");
        /// <summary>
        /// The description's figures fit flat ground with gravity 10: 30² × sin 30° / 10 = 45 m at
        /// 15 degrees, and 30² × sin 50° / 10 ≈ 69 m at 25.
        /// </summary>
        public static readonly KydlCore.Common.Tunable<float> MobileCannonMuzzleSpeed = new KydlCore.Common.Tunable<float>("MobileCannon", "MobileCannonMuzzleSpeed", 30f, 10f, 80f, "Speed of the Mobile Cannon's ball at the muzzle in m/s (10-80; 30 = about 45 m at 15 degrees, 69 m at 25).");
        /// <summary>
        /// These are whole units of Gunpowder. One Cannon Ball is used on top of them for each
        /// shot.
        /// </summary>
        public static readonly KydlCore.Common.Tunable<int> MobileCannonPowderPerShot = new KydlCore.Common.Tunable<int>("MobileCannon", "MobileCannonPowderPerShot", 3, 1, 20, "Gunpowder one Mobile Cannon shot uses (1-20); plus one Cannon Ball.");
        public static readonly KydlCore.Common.Tunable<float> MobileCannonLoadSeconds = new KydlCore.Common.Tunable<float>("MobileCannon", "MobileCannonLoadSeconds", 4f, 0.5f, 20f, "Seconds the player loads at the muzzle (0.5-20).");
        public static readonly KydlCore.Common.Tunable<float> MobileCannonFuseSeconds = new KydlCore.Common.Tunable<float>("MobileCannon", "MobileCannonFuseSeconds", 1.5f, 0.2f, 6f, "Seconds from the torch on the touch hole to the shot (0.2-6).");
        /// <summary>
        /// This is a roll-back speed of the cannon itself, not a push on the player as with
        /// CannonRecoil.
        /// </summary>
        public static readonly KydlCore.Common.Tunable<float> MobileCannonRecoil = new KydlCore.Common.Tunable<float>("MobileCannon", "MobileCannonRecoil", 1.5f, 0f, 6f, "Speed in m/s the cannon rolls back when it fires (0-6).");
        /// <summary>
        /// The distance is measured from the Asksvin's tow hook to the cannon's tow ring; any
        /// farther apart and no hitch is made.
        /// </summary>
        public static readonly KydlCore.Common.Tunable<float> MobileCannonHitchRange = new KydlCore.Common.Tunable<float>("MobileCannon", "MobileCannonHitchRange", 6f, 1f, 20f, "Farthest a harnessed Asksvin's tow hook may be from the cannon's tow ring to hitch it, in m (1-20; D-116).");
        /// <summary>Extra mass added to a towing Asksvin while the cannon is hitched (the game does the same for a player pulling a cart).</summary>
        public static readonly KydlCore.Common.Tunable<float> MobileCannonTowExtraMass = new KydlCore.Common.Tunable<float>("MobileCannon", "MobileCannonTowExtraMass", 200f, 0f, 1000f, "Mass added to a towing Asksvin while the cannon is hitched (0-1000; the game does the same for a player pulling a cart). Without it the cannon holds the Asksvin back to about 5 of its 9 m/s (lab a8tow5); D-105 wants its full speed.");
        public static readonly KydlCore.Common.Tunable<float> MobileCannonBlunt = new KydlCore.Common.Tunable<float>("MobileCannon", "MobileCannonBlunt", 120f, 0f, 2000f, "Blunt damage of the Mobile Cannon's ball (0-2000, D-107).");
        public static readonly KydlCore.Common.Tunable<float> MobileCannonPickaxe = new KydlCore.Common.Tunable<float>("MobileCannon", "MobileCannonPickaxe", 250f, 0f, 2000f, "Pickaxe damage of the Mobile Cannon's ball against stone, rocks and walls (0-2000, D-108; was 120 in D-107).");
        /// <summary>
        /// Over the 5 s burn this comes to 50 fire damage at the default.
        /// </summary>
        public static readonly KydlCore.Common.Tunable<float> MobileCannonFire = new KydlCore.Common.Tunable<float>("MobileCannon", "MobileCannonFire", 10f, 0f, 100f, "Fire damage per second of the burning the Mobile Cannon's ball sets, for 5 s (0-100, D-107).");
    }
}
