/*
 * Sends a set-value command through the dispatcher and returns its response unchanged, logging a
 * failure as a warning and any other status verbosely.
 */
using GunPowdered.Core;
using GunPowdered.Features.Example.Application;
using KydlCore.Common;
using KydlCore.Core;

namespace GunPowdered.Presentation.Hub.Commands
{
    /// <summary>The presentation layer's way into the example command.</summary>
    internal static class ExampleCommands
    {
        internal static OperationResponse<float> SetValue(CommandDispatcher commands, float requested)
        {
            var response = commands.Dispatch(new SetExampleValueCommand(requested));
            if (response.Status == ResponseStatus.Failure)
            {
                ModLog.Warn($"ExampleCommands: SetValue {requested} - {response}");
            }
            else
            {
                ModLog.Verbose($"ExampleCommands: SetValue {requested} - {response}");
            }
            // This is gated by RuleLog.Due with the same key and interval that ModLog.Every
            // receives, so the extra return line is written only when that key is due.
            if (RuleLog.Due("ExampleCommands.SetValue:17", 2d))
            {
                ModLog.Every("ExampleCommands.SetValue:17", 2d, string.Format("ExampleCommands.SetValue: returns {0} (line 17)", response));
            }
            return response;
        }
    }
}
