/*
 * Wraps a property map whose indexer returns null for missing names.
 */
namespace RigCheck;

internal sealed record WmiRecord(
    IReadOnlyDictionary<string, object?> Values)
{
    public object? this[string propertyName]
        => Values.TryGetValue(propertyName, out var value) ? value : null;
}
