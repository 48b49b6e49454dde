/*
 * Returns the LOCALAPPDATA environment variable, which is null where it is unset.
 */
namespace Alsano.CommonUtils.Misc;

public static class EnvironmentUtils
{
    public static string AppDataFolder()
    {
        return Environment.GetEnvironmentVariable("LOCALAPPDATA")!;
    }
}
