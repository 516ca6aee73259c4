namespace ObmeTix;

internal static class AppPaths
{
    /// <summary>
    /// Per-user and local rather than roaming: account.dat is protected for this machine only, so
    /// copying it to another machine would only fail to decrypt there.
    /// </summary>
    public static string DataDir
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValriDex Quick Support");
            // Created on every read, so a folder deleted while the app runs comes back on the next write.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
