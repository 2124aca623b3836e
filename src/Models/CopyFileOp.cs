/*
 * One file operation of an option profile: copy Source onto Target, or delete Target.
 */
namespace GameLauncher.Models;

public sealed class CopyFileOp
{
    public bool IsDelete { get; set; }
    public string? Source { get; set; }
    public string Target { get; set; } = string.Empty;
}
