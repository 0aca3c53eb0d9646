/*
 * Immutable value: record id, optional field text and last modification time.
 */
namespace BribeRio.Database;

public sealed record CustomFieldValueEntry(int RecordId, string? Value, DateTime LastModified);
