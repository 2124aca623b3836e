/*
 * Result of IWorkshopInspector.InspectAsync; no caller reads a member of it.
 */
namespace GameLauncher.Models;

public sealed class WorkshopInspectionResult
{
}
