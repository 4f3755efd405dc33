namespace PTPCheck;

/// <summary>
/// Lightweight record pairing a value with the time it was inserted.
/// </summary>
public readonly record struct PendingEntry(double Value, double InsertedAt);
