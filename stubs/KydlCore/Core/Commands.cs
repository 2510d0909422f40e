// Replacement of the core library (KydlCore), written from the mod's calls: the command pipeline -
// typed commands, their handlers, a dispatcher that routes a command to its handler, and a pipeline
// of named validations followed by a decision, each step written to a trace.
using System;
using System.Collections.Generic;

namespace KydlCore.Core
{
    /// <summary>A command whose result carries a T.</summary>
    public interface ICommand<T> { }

    public interface ICommandHandler<TCommand, T> where TCommand : ICommand<T>
    {
        OperationResponse<T> Handle(TCommand command);
    }

    /// <summary>The outcome of one validation step.</summary>
    public sealed class ValidationResult
    {
        private ValidationResult(bool isValid, string reason) { IsValid = isValid; Reason = reason; }

        public bool IsValid { get; }
        public string Reason { get; }

        public static ValidationResult RejectUnless(bool condition, string reason) =>
            new ValidationResult(condition, condition ? "" : reason);
    }

    /// <summary>Named validations in order, then the decision; the first failed validation is the answer.</summary>
    public sealed class OperationPipeline<TCommand, T>
    {
        private readonly string _name;
        private readonly Func<TCommand, OperationResponse<T>> _decide;
        private readonly List<KeyValuePair<string, Func<TCommand, ValidationResult>>> _checks =
            new List<KeyValuePair<string, Func<TCommand, ValidationResult>>>();

        public OperationPipeline(string name, Func<TCommand, OperationResponse<T>> decide)
        {
            _name = name;
            _decide = decide;
        }

        /// <summary>Where each step is written ("name: step - result"); may be null.</summary>
        public Action<string> Trace { get; set; }

        public OperationPipeline<TCommand, T> Validate(string stepName, Func<TCommand, ValidationResult> check)
        {
            _checks.Add(new KeyValuePair<string, Func<TCommand, ValidationResult>>(stepName, check));
            return this;
        }

        public OperationResponse<T> Run(TCommand command)
        {
            foreach (var step in _checks)
            {
                ValidationResult r = step.Value(command);
                if (r == null || !r.IsValid)
                {
                    string reason = r != null ? r.Reason : "no validation result";
                    Trace?.Invoke(_name + ": " + step.Key + " - rejected: " + reason);
                    return OperationResponse<T>.Rejected(reason);
                }
                Trace?.Invoke(_name + ": " + step.Key + " - ok");
            }
            OperationResponse<T> decided;
            try
            {
                decided = _decide(command) ?? OperationResponse<T>.Failure("the decision gave no response");
            }
            catch (Exception e)
            {
                decided = OperationResponse<T>.Failure(e.GetType().Name + ": " + e.Message);
            }
            Trace?.Invoke(_name + ": decide - " + decided);
            return decided;
        }
    }

    /// <summary>Routes each command to the handler registered for its type.</summary>
    public sealed class CommandDispatcher
    {
        private readonly Dictionary<Type, Func<object, object>> _handlers = new Dictionary<Type, Func<object, object>>();

        /// <summary>Registers (or replaces) the handler of TCommand; false for a null handler.</summary>
        public bool Register<TCommand, T>(ICommandHandler<TCommand, T> handler) where TCommand : ICommand<T>
        {
            if (handler == null) return false;
            _handlers[typeof(TCommand)] = c => handler.Handle((TCommand)c);
            return true;
        }

        public OperationResponse<T> Dispatch<T>(ICommand<T> command)
        {
            if (command == null) return OperationResponse<T>.Failure("no command");
            if (!_handlers.TryGetValue(command.GetType(), out Func<object, object> handle))
                return OperationResponse<T>.Failure("no handler for " + command.GetType().Name);
            return (OperationResponse<T>)handle(command) ?? OperationResponse<T>.Failure(command.GetType().Name + ": the handler gave no response");
        }
    }
}
