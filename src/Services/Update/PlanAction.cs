/*
 * Kinds of update plan step, with fixed numeric values 0 to 2.
 */
namespace GameLauncher.Services.Update;

public enum PlanAction
{
    Download = 0,
    Delete = 1,
    IniUpdate = 2
}
