/// <summary>
/// Result of GetState: the first reader's name and whether a card accepted a connect.
/// </summary>
internal sealed record ReaderState(string ReaderName, bool CardPresent);
