namespace DraveRio.Core;

// What Happened when trying to enter a license key
public enum ActivationOutcome
{
    Activated,
    InvalidKey,
    DeviceConflict,
    /// <summary>
    /// Kept apart from InvalidKey, so a failed connection is not reported as a bad key.
    /// </summary>
    NetworkError,
    EmptyKey            // No Key was Entered
}

// Result of a license transfer request.
public enum TransferOutcome
{
    ActivateNow,
    EmailSent,
    Failed
}

// Subscription plan as the client sees it.
public enum PlanKind { None, Premium, Pro, Expired }
