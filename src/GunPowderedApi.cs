/*
 * Gives other mods one static entry point into the mod: the prefab ids, lookups in the item
 * catalog, pure crafting formulas and the musket's stats, item accessors and shot event. Each
 * crafting formula passes its own recipe numbers as literals into a rule class (GunpowderRules,
 * LeachingVatRules, RainBarrelRules or GuanoDepositRules) and returns the result unchanged. The
 * exception is RainBarrelWater, which falls back to the current level when the rule does not
 * report Ok. Musket shots from MusketGun.Fired are relayed through a private event that is hooked
 * lazily, the first time a listener subscribes. Every verbose log call is guarded by
 * RuleLog.IsOn(), so the message strings are only built when logging is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GunPowdered.Core;
using GunPowdered.Features.Gunpowder.Domain;
using GunPowdered.Features.Guano.Domain;
using GunPowdered.Features.Musket.Domain;
using GunPowdered.Features.Musket.Infrastructure;
using GunPowdered.Features.Saltpeter.Domain;
using GunPowdered.Features.Water.Domain;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered
{
    // GunPowdered's published interface. Other mods code against this class:
    // they read recipe prefabs and the result of the pure crafting formulas.
    //
    // The constant ApiVersion is the single integer to check. It changes only when a
    // member below is REMOVED or its signature changes - breaking changes are rare.
    public static class GunPowderedApi
    {
        /// <summary>
        /// Being const, this value is copied into each calling assembly when it is compiled, so a
        /// caller's check compares the version it was built against.
        /// </summary>
        public const int ApiVersion = 1;

        public static IReadOnlyList<string> AllPrefabs
        {
            // Each read builds a new list in catalog order, so callers get a snapshot they cannot
            // use to change ItemCatalog.All; the cost is an allocation per access.
            get { return ItemCatalog.All.Select(i => i.Id).ToList(); }
        }

        // The display name of a prefab, or null when it is not one of ours.
        public static string DisplayName(string prefab)
        {
            // The IsOn guard skips the string building entirely when verbose logging is off.
            if (RuleLog.IsOn()) RuleLog.Verbose("Prefabs.DisplayName(prefab=" + RuleLog.Shown(prefab) + ")");
            // A linear search where the first matching Id wins; a prefab that matches no Id leaves
            // hit null, so the method returns null.
            ItemSpec hit = ItemCatalog.All.FirstOrDefault(i => i.Id == prefab);
            string result = hit == null ? null : hit.Name;
            if (RuleLog.IsOn()) RuleLog.Verbose("Prefabs.DisplayName: returns " + result + " (line 73)");
            return result;
        }

        // True for the three powder ingredients themselves.
        public static bool IsGunpowderIngredient(string prefab)
        {
            if (RuleLog.IsOn()) RuleLog.Verbose("Prefabs.IsGunpowderIngredient(prefab=" + RuleLog.Shown(prefab) + ")");
            // The comparison is ordinal and case-sensitive; saltpeter is checked against this
            // mod's id, while coal and sulfur are checked against the plain names "Coal" and
            // "SulfurStone". A null prefab matches none of them and returns false.
            return prefab == Prefabs.Saltpeter || prefab == "Coal" || prefab == "SulfurStone";
        }

        // Gunpowder produced from the given raw materials, using the recipe's
        // own split: 3 saltpeter + 1 charcoal + 1 sulfur make 5 gunpowder.
        public static int GunpowderFrom(int saltpeter, int charcoal, int sulfur)
        {
            if (RuleLog.IsOn()) RuleLog.Verbose("Prefabs.GunpowderFrom(saltpeter=" + RuleLog.Shown(saltpeter) + ", charcoal=" + RuleLog.Shown(charcoal) + ", sulfur=" + RuleLog.Shown(sulfur) + ")");
            // The 3/1/1 per-batch inputs and the 5 output per batch are literals here, so changing
            // the recipe's amounts means changing these numbers too.
            int result = GunpowderRules.Output(GunpowderRules.Batches(saltpeter, charcoal, sulfur, 3, 1, 1), 5);
            if (RuleLog.IsOn()) RuleLog.Verbose("Prefabs.GunpowderFrom: returns " + result + " (line 88)");
            return result;
        }

        // Saltpeter leached from the given guano and water.
        public static int SaltpeterFrom(int guano, int water)
        {
            if (RuleLog.IsOn()) RuleLog.Verbose("Prefabs.SaltpeterFrom(guano=" + RuleLog.Shown(guano) + ", water=" + RuleLog.Shown(water) + ")");
            // Guano and water are passed in that order with 10 of each per batch and 5 saltpeter
            // per batch; like GunpowderFrom, these recipe numbers live only in these literals.
            int result = LeachingVatRules.Saltpeter(LeachingVatRules.Batches(guano, water, 10, 10), 5);
            if (RuleLog.IsOn()) RuleLog.Verbose("Prefabs.SaltpeterFrom: returns " + result + " (line 96)");
            return result;
        }

        // Water level of a rain barrel after the given time and its current rain,
        // filled at the barrel's own rate (200 over 5 seconds).
        public static float RainBarrelWater(float current, float seconds, bool raining, bool covered)
        {
            if (RuleLog.IsOn()) RuleLog.Verbose("Prefabs.RainBarrelWater(current=" + RuleLog.Shown(current) + ", seconds=" + RuleLog.Shown(seconds) + ", raining=" + RuleLog.Shown(raining) + ", covered=" + RuleLog.Shown(covered) + ")");
            // 200 and 5 are the barrel's fill amount and time span, passed as literals alongside
            // the caller's elapsed seconds and weather flags.
            var r = RainBarrelRules.Fill(current, 200f, 5f, seconds, raining, covered);
            // Any status other than Ok returns the current level unchanged, so to a caller a
            // failed fill looks the same as no rain.
            float result = r.Status == KydlCore.Core.ResponseStatus.Ok ? r.Value : current;
            if (RuleLog.IsOn()) RuleLog.Verbose("Prefabs.RainBarrelWater: returns " + result + " (line 104)");
            return result;
        }

        // How many guano drips one deposit of the given cave yields.
        public static int GuanoDeposits(CaveKind kind, Func<double> next01)
        {
            if (RuleLog.IsOn()) RuleLog.Verbose("Musket.GuanoDeposits(kind=" + RuleLog.Shown(kind) + ", next01=" + RuleLog.Shown(next01) + ")");
            // The caller supplies next01 as the random source, so a fixed sequence gives a
            // repeatable result; it is passed straight through.
            return GuanoDepositRules.GatherablesPerDeposit(kind, next01);
        }

        // The musket.
        public static class Musket
        {
            /// <summary>
            /// These stats are consts, so other mods compile the values into their own code, as
            /// with ApiVersion.
            /// </summary>
            public const int Capacity = 5;
            public const float BulletPierce = 50f;
            public const float BulletSpeed = 110f;
            public const float BulletSpreadDegrees = 0.6f;
            public const float BulletSeconds = 3f;
            public const float ShotIntervalSeconds = 0.8f;
            public const float ReloadSecondsPerCartridge = 1.2f;
            /// <summary>
            /// Ammunition is the same id string as Prefabs.PaperCartridge.
            /// </summary>
            public const string Ammunition = Prefabs.PaperCartridge;

            public static int CartridgesToLoad(int loaded, int carried)
            {
                return MusketRules.CartridgesToLoad(loaded, carried);
            }

            public static bool IsMusket(ItemDrop.ItemData item)
            {
                return MusketGun.IsMusket(item);
            }

            // Cartridges loaded in the musket; -1 for anything that is not a musket.
            public static int GetLoaded(ItemDrop.ItemData musket)
            {
                // -1 separates a non-musket item from a musket that has no cartridges loaded.
                return !MusketGun.IsMusket(musket) ? -1 : MusketGun.Loaded(musket);
            }

            // -1 for anything that is not a musket.
            public static int SetLoaded(ItemDrop.ItemData musket, int loaded)
            {
                // For a musket, whatever MusketGun.SetLoaded returns is passed through as is; only
                // the non-musket case is handled here.
                return !MusketGun.IsMusket(musket) ? -1 : MusketGun.SetLoaded(musket, loaded);
            }

            public static ItemDrop.ItemData HeldBy(Player player)
            {
                return MusketGun.Held(player);
            }

            /// <summary>
            /// Set once and never cleared, so Pass stays attached to MusketGun.Fired after the last
            /// listener leaves; it then returns early because the event is null.
            /// </summary>
            private static bool _hooked;
            /// <summary>
            /// This private backing event holds the listeners; the public ShotFired accessors below
            /// only forward to it.
            /// </summary>
            private static event Action<MusketShot> _shotFired;

            // Raised for every musket shot; a failing listener is logged and skipped.
            public static event Action<MusketShot> ShotFired
            {
                // Hook runs on every add, but the _hooked check means MusketGun.Fired is
                // subscribed only on the first one.
                add { Hook(); _shotFired += value; }
                remove { _shotFired -= value; }
            }

            private static void Hook()
            {
                if (RuleLog.IsOn()) ModLog.Verbose("Musket.Hook()");
                if (_hooked) return;
                // The flag is set before subscribing, so a repeated Hook call never adds Pass a
                // second time.
                _hooked = true;
                MusketGun.Fired += Pass;
            }

            private static void Pass(Player shooter, ItemDrop.ItemData musket,
                Vector3 muzzle, Vector3 direction, int left, GameObject bullet)
            {
                // Copying the event to a local keeps the null check and the invocation working on
                // the same listener list, even if a listener unsubscribes in between.
                Action<MusketShot> l = _shotFired;
                if (l == null)
                {
                    if (RuleLog.IsOn()) ModLog.Verbose("Musket.Pass: returns because listeners == null (line 55)");
                    return;
                }
                // One MusketShot is built per shot and shared by every listener.
                MusketShot shot = new MusketShot(shooter, musket, muzzle, direction, left, bullet);
                // Calling each delegate on its own means an exception in one listener does not
                // stop the rest; invoking the multicast delegate directly would stop at the first
                // throw.
                foreach (Delegate d in l.GetInvocationList())
                {
                    try { ((Action<MusketShot>)d)(shot); }
                    catch (Exception ex)
                    {
                        // The listener's declaring type and method name appear in the warning, so
                        // a failing listener can be traced to its mod.
                        ModLog.Warn("GunPowderedApi.Musket.ShotFired: a listener failed (" +
                            d.Method.DeclaringType + "." + d.Method.Name + "): " +
                            ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace);
                    }
                }
            }
        }

        public sealed class MusketShot
        {
            /// <summary>
            /// The constructor is internal, so outside mods can receive shots but not create them.
            /// </summary>
            internal MusketShot(Player shooter, ItemDrop.ItemData musket,
                Vector3 muzzle, Vector3 direction, int cartridgesLeft, GameObject bullet)
            {
                if (RuleLog.IsOn()) ModLog.Verbose("MusketShot.MusketShot(shooter=" + RuleLog.Shown(shooter) + ", musket=" + RuleLog.Shown(musket) + ", muzzle=" + RuleLog.Shown(muzzle) + ", direction=" + RuleLog.Shown(direction) + ", cartridgesLeft=" + RuleLog.Shown(cartridgesLeft) + ", bullet=" + RuleLog.Shown(bullet) + ")");
                Shooter = shooter;
                Weapon = musket;
                Muzzle = muzzle;
                Direction = direction;
                CartridgesLeft = cartridgesLeft;
                Bullet = bullet;
            }

            /// <summary>
            /// These properties are get-only and set once in the constructor; the Player, item and
            /// GameObject are shared references, while the Vector3 values are copied structs.
            /// </summary>
            public Player Shooter { get; }
            public ItemDrop.ItemData Weapon { get; }
            public Vector3 Muzzle { get; }
            public Vector3 Direction { get; }
            public int CartridgesLeft { get; }
            public GameObject Bullet { get; }
        }

        /// <summary>
        /// Every id uses the "GP_" prefix, and each is a const string that callers compile in.
        /// </summary>
        public static class Prefabs
        {
            public const string BatGuano = "GP_BatGuano";
            public const string Saltpeter = "GP_Saltpeter";
            public const string Gunpowder = "GP_Gunpowder";
            public const string Water = "GP_Water";
            public const string Bucket = "GP_Bucket";
            public const string BucketFull = "GP_BucketFull";
            public const string LeachingVat = "GP_LeachingVat";
            public const string PowderMill = "GP_PowderMill";
            public const string RainBarrel = "GP_RainBarrel";
            public const string GuanoDeposit = "GP_GuanoDeposit";
            public const string SulfurousMud = "GP_SulfurousMud";
            public const string SpikedGrenade = "GP_SpikedGrenade";
            public const string CannonBall = "GP_CannonBall";
            public const string FlametalCannonBall = "GP_FlametalCannonBall";
            public const string Cannon = "GP_Cannon";
            public const string CannonStock = "GP_CannonStock";
            public const string Musket = "GP_Musket";
            public const string ExplosiveArrow = "GP_ExplosiveArrow";
            public const string Dynamite = "GP_Dynamite";
            public const string MobileCannon = "GP_MobileCannon";
            public const string AsksvinHarness = "GP_AsksvinHarness";
            public const string Paper = "GP_Paper";
            public const string IronBullet = "GP_IronBullet";
            public const string PaperCartridge = "GP_PaperCartridge";
            public const string DeepNorthPack = "GP_DeepNorthPack";
            public const string LeachBarrel = "GP_LeachBarrel";
            public const string SettlingTank = "GP_SettlingTank";
            public const string BlackMetalBoiler = "GP_BlackMetalBoiler";
            public const string DvergrDripPipes = "GP_DvergrDripPipes";
            public const string FlametalHeater = "GP_FlametalHeater";
            public const string MillGrindstone = "GP_MillGrindstone";
            public const string MillSieve = "GP_MillSieve";
            public const string MillOven = "GP_MillOven";
        }
    }
}
