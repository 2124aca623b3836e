/*
 * The update plan built from update.dat and the local files, and the progress reported while it runs.
 */
using System.Collections.Generic;

namespace GameLauncher.Services.Update;

public sealed record UpdateProgress(int Total, int Processed, string Status);

/// <summary>TargetPath is the full local path, SourceRel the path relative to the update address.</summary>
public sealed record PlanItem(PlanAction Action, string TargetPath, string? SourceRel, string? ExpectedHash);

public sealed class UpdatePlan
{
    public IReadOnlyList<PlanItem> Items { get; init; } = [];
    public int TotalCount => Items.Count;
}
