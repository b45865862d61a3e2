/*
 * Immutable result of a QR import, with its batch position.
 */
namespace AuthCodeDesk;

public sealed record QrImportOutcome(
    string Message,
    bool IsSuccessful,
    int BatchSize,
    int BatchIndex,
    long BatchId);
