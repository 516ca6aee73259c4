namespace LorveLor;

/// <summary>
/// The Firebase project the viewer talks to. The built-in values are placeholders; each setting
/// (an environment variable) points the viewer at a real project or at a server on this machine.
/// </summary>
internal static class FirebaseSecrets
{
    public static readonly string ApiKey = Setting("EVSARIX_API_KEY", "YOUR_FIREBASE_API_KEY");

    // Paths are appended with a leading "/", so a trailing slash is trimmed.
    public static readonly string DatabaseUrl =
        Setting("EVSARIX_DATABASE_URL", "https://rtdb.quicksupport.example").TrimEnd('/');

    // ConnectByIdClient derives the reportUsage function from this by name, so the default ends in
    // "requestConnection".
    public static readonly string RequestConnectionUrl =
        Setting("EVSARIX_REQUEST_CONNECTION_URL", "https://functions.quicksupport.example/requestConnection");

    public static readonly string SecureTokenUrl =
        Setting("EVSARIX_SECURETOKEN_URL", "https://securetoken.googleapis.com/v1/token?key=" + ApiKey);

    public static readonly string ViewerHmacKey = Setting("EVSARIX_VIEWER_HMAC_KEY", "YOUR_VIEWER_HMAC_KEY");

    private static string Setting(string name, string fallback)
    {
        var v = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrWhiteSpace(v) ? fallback : v.Trim();
    }
}
