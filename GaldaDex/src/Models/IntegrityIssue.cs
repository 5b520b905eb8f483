/*
 * Pairs a relative file path with a text reason for an integrity problem.
 */
namespace GaldaDex.Models;

public sealed record IntegrityIssue(string RelativePath, string Reason);
