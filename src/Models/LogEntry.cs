/*
 * One line of the launcher log.
 */
namespace GameLauncher.Models;

public sealed class LogEntry
{
    public DateTime Timestamp { get; init; }
    public string? Category { get; init; }
    public string? Message { get; init; }
}
