// Stand-in for Mirror, the game's networking library: only whether this game hosts the session.
namespace Mirror;

public static class NetworkServer {
    /// True while this game hosts; the host sets it.
    public static bool active;
}
