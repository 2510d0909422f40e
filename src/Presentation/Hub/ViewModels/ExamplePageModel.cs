using GunPowdered.Core;
using GunPowdered.Features.Example.Infrastructure;
using KydlCore.Common;
using KydlCore.Core;
using GunPowdered.Ui;

namespace GunPowdered.Presentation.Hub.ViewModels
{
    /// <summary>Builds the example page from the feature and dispatcher it is
    ///          handed - it reaches nothing on its own. A change on the page is
    ///          sent through the dispatcher.</summary>
    internal static class ExamplePageModel
    {
        internal static ExamplePage Build(ExampleFeature feature, CommandDispatcher commands)
        {
            // The log is throttled to once per 2 seconds under this key.
            if (RuleLog.Due("ExamplePageModel.Build", 2d))
            {
                ModLog.Every("ExamplePageModel.Build", 2d, "ExamplePageModel.Build(feature=" + RuleLog.Shown(feature) + ", commands=" + RuleLog.Shown(commands) + ")");
            }
            // The slider spans 0 to 10 and starts at the feature's current value. The dispatch
            // result is dropped here, because ExampleCommands already logs it.
            return new ExamplePage(feature.Value, 0f, 10f,
            onValue: v =>
                {
                    Commands.ExampleCommands.SetValue(commands, v);
                });
        }
    }
}
