/*
 * Builds the mod's fixed set of features once, keeps each one running or stopped to match its own
 * enabled check, and takes them all down on request. Install constructs every feature, enabled or
 * not, publishes the installer through Current, runs a first Sync, and then subscribes to the
 * config file so that every later setting change runs Sync again. Registry holds the features in
 * their construction order and the set of ids it counts as running; only Sync and StopAll change
 * that set. Uninstall unsubscribes, stops the running features and clears Current, in that order.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using GunPowdered.Features.Cannon.Infrastructure;
using GunPowdered.Features.Dynamite.Infrastructure;
using GunPowdered.Features.Example.Infrastructure;
using GunPowdered.Features.ExplosiveArrows.Infrastructure;
using GunPowdered.Features.Grenades.Infrastructure;
using GunPowdered.Features.Guano.Infrastructure;
using GunPowdered.Features.Gunpowder.Infrastructure;
using GunPowdered.Features.MobileCannon.Infrastructure;
using GunPowdered.Features.Musket.Infrastructure;
using GunPowdered.Features.Saltpeter.Infrastructure;
using GunPowdered.Features.Skilling.Infrastructure;
using GunPowdered.Features.Sulfur.Infrastructure;
using GunPowdered.Features.Water.Infrastructure;
using KydlCore.Common;
using KydlCore.Core;

namespace GunPowdered.Bootstrap
{
    /// <summary>What the installer hands the features: the command dispatcher and a trace.</summary>
    internal sealed class DependencyRegistry
    {
        internal DependencyRegistry(CommandDispatcher commands, Action<string> trace)
        {
            Commands = commands;
            Trace = trace;
        }

        internal CommandDispatcher Commands { get; }
        internal Action<string> Trace { get; }
    }

    /// <summary>
    /// Builds every feature (their constructors queue the items), starts the enabled ones, and
    /// starts or stops each again whenever a setting changes.
    /// </summary>
    internal sealed class ModInstaller
    {
        /// <summary>Null until Install ran.</summary>
        internal static ModInstaller Current { get; private set; }

        internal Registry Features { get; } = new Registry();
        internal DependencyRegistry Deps { get; }

        private readonly ConfigFile _config;

        private ModInstaller(ConfigFile config)
        {
            _config = config;
            // Each installer gets its own new dispatcher, so an Uninstall followed by a new
            // Install hands the features a different one; Trace forwards every text to
            // ModLog.Verbose.
            Deps = new DependencyRegistry(new CommandDispatcher(), s => ModLog.Verbose(s));
        }

        internal static ModInstaller Install(ConfigFile config)
        {
            // Later calls return the first installer without building features again or adding a
            // second handler, and the config they pass is ignored.
            if (Current != null) return Current;
            var inst = new ModInstaller(config);
            // This array order is the order in which Sync starts and StopAll stops features, for
            // example GuanoFeature before GunpowderFeature in one pass; ExampleFeature alone takes
            // Deps, which is why inst must exist before the array is built.
            foreach (IFeature f in new IFeature[]
            {
                new GuanoFeature(), new WaterFeature(), new SaltpeterFeature(), new SulfurFeature(),
                new GunpowderFeature(), new GrenadesFeature(), new CannonFeature(), new MusketFeature(),
                new ExplosiveArrowsFeature(), new DynamiteFeature(), new MobileCannonFeature(),
                new SkillingFeature(), new ExampleFeature(inst.Deps),
            })
                inst.Features.Add(f);
            // Current is set before the first Sync, so a feature's Start can already reach
            // ModInstaller.Current.
            Current = inst;
            inst.Features.Sync();
            // The handler is attached only after the first Sync, so setting changes raised during
            // that Sync do not cause another one.
            config.SettingChanged += inst.OnSettingChanged;
            return inst;
        }

        /// <summary>Stops every running feature; a later Install builds them again.</summary>
        internal static void Uninstall()
        {
            if (Current == null) return;
            // Detaches from the file given to Install, so later setting changes no longer start or
            // stop features.
            Current._config.SettingChanged -= Current.OnSettingChanged;
            Current.Features.StopAll();
            Current = null;
        }

        private void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            // Any change reruns the whole Sync, even for settings no feature reads; features whose
            // state already matches are skipped, so such a pass calls no Start or Stop.
            Features.Sync();
        }

        /// <summary>The installed features and which of them run.</summary>
        internal sealed class Registry
        {
            private readonly List<IFeature> _all = new List<IFeature>();
            /// <summary>
            /// Running state is kept per Id, so two features sharing an Id share one flag: once the
            /// first starts, the second counts as running too.
            /// </summary>
            private readonly HashSet<string> _running = new HashSet<string>();

            internal IEnumerable<IFeature> All { get { return _all; } }
            internal int Count { get { return _all.Count; } }
            internal bool IsRunning(string id) { return _running.Contains(id); }

            internal void Add(IFeature f) { _all.Add(f); }

            /// <summary>Starts the enabled features that are not running and stops the others.</summary>
            internal void Sync()
            {
                foreach (IFeature f in _all)
                {
                    bool on = f.IsEnabled();
                    if (on == IsRunning(f.Id)) continue;
                    // The set changes before Start or Stop runs and stays changed when it returns
                    // false; a feature whose Start failed still counts as running, so later Syncs
                    // do not retry it, and the warning is the only trace.
                    if (on) _running.Add(f.Id); else _running.Remove(f.Id);
                    bool ok = on ? f.Start() : f.Stop();
                    if (!ok) ModLog.Warn("ModInstaller: " + f.Id + (on ? " started" : " stopped") + " with a part that did not answer");
                }
            }

            internal void StopAll()
            {
                foreach (IFeature f in _all)
                    if (_running.Remove(f.Id)) f.Stop();
            }
        }
    }
}
