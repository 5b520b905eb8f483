/*
 * Immutable progress snapshot: a percent and a message, with byte, rate and item counts defaulting
 * to zero.
 */
namespace GaldaDex.Models;

public sealed record OperationProgress(
    double Percent,
    string Message,
    long BytesDone = 0,
    long BytesTotal = 0,
    double BytesPerSecond = 0,
    long ItemsDone = 0,
    long ItemsTotal = 0);
