/*
 * Carries a requested float through a validation pipeline, the domain decision in ExampleRules and
 * then the owner-gated executor. The handler builds its pipeline once, in the constructor, and
 * reuses it for every command. Only a successful decision reaches the executor, whose own response
 * becomes the result; a rejection from the pipeline is returned unchanged and nothing is applied.
 */
using System;
using GunPowdered.Core;
using GunPowdered.Features.Example.Domain;
using GunPowdered.Features.Example.Execution;
using KydlCore.Core;

namespace GunPowdered.Features.Example.Application
{
    // One typed command; each pipeline step is named in the trace, so the
    // trace shows which layer said no.
    internal sealed class SetExampleValueCommand : ICommand<float>
    {
        internal float Requested { get; }

        internal SetExampleValueCommand(float requested)
        {
            Requested = requested;
        }
    }

    internal sealed class SetExampleValueHandler
        : ICommandHandler<SetExampleValueCommand, float>
    {
        /// <summary>
        /// Reason text the "command given" validation reports when the command is null.
        /// </summary>
        internal const string NoCommand = "no command";

        private readonly OperationPipeline<SetExampleValueCommand, float> _pipeline;
        private readonly ExampleValueExecutor _executor;

        /// <summary>
        /// The executor is required and a null one throws before any field is set, while trace is
        /// passed to the pipeline as given.
        /// </summary>
        internal SetExampleValueHandler(ExampleValueExecutor executor, Action<string> trace)
        {
            if (RuleLog.IsOn()) RuleLog.Verbose("SetExampleValueHandler.SetExampleValueHandler(executor=" + RuleLog.Shown(executor) + ", trace=" + RuleLog.Shown(trace) + ")");
            if (executor == null) { throw new ArgumentNullException("executor"); }
            _executor = executor;
            // The decision step reads c.Requested, and the chained validation rejects a null
            // command with NoCommand.
            _pipeline = new OperationPipeline<SetExampleValueCommand, float>(
                    "SetExampleValue",
                    c => ExampleRules.Decide(c.Requested))
                .Validate("command given", c => ValidationResult.RejectUnless(c != null, NoCommand));
            _pipeline.Trace = trace;
        }

        // The handler is one flow: validate -> decide -> execute. The rules
        // run even off-owner; only the EXECUTOR is owner-gated.
        public OperationResponse<float> Handle(SetExampleValueCommand command)
        {
            if (RuleLog.Due("SetExampleValueHandler.Handle", 2f)) RuleLog.Every("SetExampleValueHandler.Handle", 2f, "SetExampleValueHandler.Handle(command=" + RuleLog.Shown(command) + ")");
            OperationResponse<float> decided = _pipeline.Run(command);
            // Example: a request of 12 is clamped by Decide to 10, and the executor then answers
            // with success, value 10 and the reason "applied", so the "clamped into range" reason
            // does not reach the caller; a request of NaN is rejected with "not a number" and the
            // executor is never called.
            OperationResponse<float> result =
                decided.IsSuccess ? _executor.Apply(decided.Value) : decided;
            if (RuleLog.Due("SetExampleValueHandler.Handle:34", 2f)) RuleLog.Every("SetExampleValueHandler.Handle:34", 2f, string.Format("SetExampleValueHandler.Handle: returns {0} (line 34)", result));
return result;
        }
    }
}
