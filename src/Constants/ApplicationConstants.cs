/*
 * Names the single-instance mutex; the Global prefix places it in the machine-wide kernel
 * namespace.
 */
namespace GameLauncher.Constants;

public static class ApplicationConstants
{
    public const string SingleInstanceMutexName = @"Global\GameLauncher_SingleInstance_Mutex";
}
