namespace LorveLor;

/// <summary>
/// The signed-in viewer's current Firebase ID token, shared with code that reads the database
/// outside a signalling connection (RelayServerConfig's refresh). FirebaseSignaling sets it on
/// every token refresh and clears it when disposed, if the token is still its own.
/// </summary>
internal static class FirebaseAuthState
{
    private static readonly object Gate = new();
    private static (string Uid, string IdToken)? _current;
    private static object? _owner;

    public static (string Uid, string IdToken)? Current { get { lock (Gate) return _current; } }

    public static void SetIdToken(string uid, string idToken, object owner) { lock (Gate) { _current = (uid, idToken); _owner = owner; } }

    public static void Clear(object owner) { lock (Gate) if (_owner == owner) { _current = null; _owner = null; } }
}
