using GunPowdered.Bootstrap;
using GunPowdered.Configuration;
using GunPowdered.Core;
using GunPowdered.Features.Example.Application;
using GunPowdered.Features.Example.Execution;
using GunPowdered.Presentation.Hub.Registration;
using GunPowdered.Presentation.Hub.ViewModels;
using KydlCore.Common;
using KydlCore.Core;

namespace GunPowdered.Features.Example.Infrastructure
{
    // A worked example of one vertical slice - a Feature tab with one float
    // setting - and the template a new slice copies: ExamplePageModel the
    // page model, the executor the owner seam, the handler the validation
    // pipeline.
    internal sealed class ExampleFeature : IFeature
    {
        internal const string FeatureId = "example";

        private readonly DependencyRegistry _deps;

        // What the hub reads for this feature instance - set at the end of
        // the constructor.
        internal static ExampleFeature Instance { get; private set; }

        /// <summary>
        /// Starts at 5, the same as ExampleRules.Default, but the two are written separately.
        /// </summary>
        internal float Value { get; private set; } = 5f;

        internal ExampleFeature(DependencyRegistry deps)
        {
            if (RuleLog.IsOn()) ModLog.Verbose("ExampleFeature.ExampleFeature(deps=" + RuleLog.Shown(deps) + ")");
            _deps = deps;
            // SetValue is handed only to the executor, so the value changes only through the
            // owner-checked command.
            ExampleValueExecutor executor = new ExampleValueExecutor(
                new LocalOwnership(), SetValue);
            deps.Commands.Register<SetExampleValueCommand, float>(
                new SetExampleValueHandler(executor, deps.Trace));
            // Set last. A second instance replaces the first.
            Instance = this;
        }

        public string Id { get { return FeatureId; } }

        public bool IsEnabled()
        {
            return ModSettings.FeatureOn(null);
        }

        public bool Start()
        {
            // The page model is built by a factory each time the hub asks for it, not here.
            bool added = HubTabs.AddExampleTab(
                () => ExamplePageModel.Build(this, _deps.Commands));
            ModLog.State("example feature", "stopped", "started",
                         "value " + Value + ", hub tab added " + added);
            return added;
        }

        public bool Stop()
        {
            bool removed = HubTabs.RemoveExampleTab();
            ModLog.State("example feature", "started", "stopped",
                         "hub tab removed " + removed);
            return removed;
        }

        /// <summary>
        /// Logs the old and new value before assigning.
        /// </summary>
        private void SetValue(float value)
        {
            ModLog.State("example value", Value.ToString("0.##"),
                         value.ToString("0.##"), "SetExampleValue command, owner checked");
            Value = value;
        }

    }

    // Single-player language: this client is the owner - but the EXECUTOR
    // is handed an IOwnership and checks it, so a future authoritative owner
    // swaps this one line for an implementation that asks who is calling.
    internal sealed class LocalOwnership : IOwnership
    {
        /// <summary>
        /// Always the owner, with id 0.
        /// </summary>
        private const bool IsLocal = true;
        public bool IsOwner { get { return IsLocal; } }
        public long OwnerId { get { return 0L; } }
    }
}
