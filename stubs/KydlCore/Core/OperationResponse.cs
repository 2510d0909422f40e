// Replacement of the core library (KydlCore), written from the mod's calls: the result of a
// command or rule, with its status and reason.
using System;

namespace KydlCore.Core
{
    /// <summary>Ok and Success name the same status: the mod's callers use both.</summary>
    public enum ResponseStatus { Ok, Success = Ok, Rejected, Failure }

    public sealed class OperationResponse<T>
    {
        private OperationResponse(ResponseStatus status, T value, string reason)
        {
            Status = status;
            Value = value;
            Reason = reason;
        }

        public ResponseStatus Status { get; }
        public T Value { get; }
        public string Reason { get; }
        public bool IsSuccess { get { return Status == ResponseStatus.Ok; } }

        public static OperationResponse<T> Success(T value, string reason) { return new OperationResponse<T>(ResponseStatus.Ok, value, reason); }
        public static OperationResponse<T> Rejected(string reason) { return new OperationResponse<T>(ResponseStatus.Rejected, default(T), reason); }
        public static OperationResponse<T> Failure(string reason) { return new OperationResponse<T>(ResponseStatus.Failure, default(T), reason); }

        public override string ToString()
        {
            // Ok and Success share one value, so the name is spelt out rather than left to Enum.ToString.
            string status = IsSuccess ? "Ok" : Status == ResponseStatus.Rejected ? "Rejected" : "Failure";
            string value = Value is System.IFormattable f ? f.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : Convert.ToString(Value);
            return IsSuccess ? status + " " + value + " (" + Reason + ")" : status + " (" + Reason + ")";
        }
    }
}
