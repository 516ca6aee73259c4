namespace LorveLor;

/// <summary>
/// The signed-in viewer's current Firebase ID token, shared with code that reads the database
/// outside a signalling connection (RelayServerConfig's refresh). FirebaseSignaling sets it on
/// every token refresh and clears it when disposed.
/// </summary>
internal static class FirebaseAuthState
{
    private static readonly object Gate = new();
    private static (string Uid, string IdToken)? _current;

    public static (string Uid, string IdToken)? Current { get { lock (Gate) return _current; } }

    public static void SetIdToken(string uid, string idToken) { lock (Gate) _current = (uid, idToken); }

    public static void Clear() { lock (Gate) _current = null; }
}
