/// <summary>
/// Status snapshot of reader availability and name, card presence, event version and message.
/// </summary>
internal sealed record BridgeHealth(
    bool ReaderAvailable,
    string? ReaderName,
    bool CardPresent,
    long EventVersion,
    string Message);
