/*
 * Applies an already decided value, but only when the injected ownership says this side is the
 * owner. It passes the value to the apply delegate and reports success with that same value. Apply
 * neither validates nor clamps the value. Both dependencies are required when the executor is
 * built.
 */
using System;
using GunPowdered.Core;
using KydlCore.Core;

namespace GunPowdered.Features.Example.Execution
{
    internal sealed class ExampleValueExecutor
    {
        /// <summary>
        /// Reason text returned when IsOwner is false.
        /// </summary>
        internal const string NotOwner = "not the owner";
        internal const string Applied = "applied";

        private readonly IOwnership _owner;
        private readonly Action<float> _apply;

        /// <summary>
        /// The owner is checked before apply, so when both are null the exception names owner.
        /// </summary>
        internal ExampleValueExecutor(IOwnership owner, Action<float> apply)
        {
            if (RuleLog.IsOn()) RuleLog.Verbose("ExampleValueExecutor.ExampleValueExecutor(owner=" + RuleLog.Shown(owner) + ", apply=" + RuleLog.Shown(apply) + ")");
            if (owner == null)
            {
                throw new ArgumentNullException("owner");
            }
            if (apply == null) { if (RuleLog.IsOn()) RuleLog.Verbose("ExampleValueExecutor.ExampleValueExecutor: throws new ArgumentNullException(\"apply\") because apply == null (line 21)"); throw new ArgumentNullException("apply"); }
            _owner = owner;
            _apply = apply;
        }

        internal OperationResponse<float> Apply(float value)
        {
            if (RuleLog.Due("ExampleValueExecutor.Apply", 2f)) RuleLog.Every("ExampleValueExecutor.Apply", 2f, "ExampleValueExecutor.Apply(value=" + RuleLog.Shown(value) + ")");
            // IsOwner is read on each call rather than cached, so an ownership whose answer
            // changes takes effect on the next Apply; when it is false, the delegate never runs.
            if (!_owner.IsOwner)
            {
                return OperationResponse<float>.Rejected(NotOwner);
            }
            // The delegate runs before the success response is built, so an exception it throws
            // propagates and no response is returned.
            _apply(value);
            OperationResponse<float> result =
                OperationResponse<float>.Success(value, Applied);
            if (RuleLog.Due("ExampleValueExecutor.Apply:32", 2f)) RuleLog.Every("ExampleValueExecutor.Apply:32", 2f, string.Format("ExampleValueExecutor.Apply: returns {0} (line 32)", result));
return result;
        }
    }
}
