namespace Server76.Launcher.Bridge;

/// <summary>
/// A bridge API that exposes a method group to the WebUI under <see cref="Prefix"/>.
/// </summary>
public interface IBridgeApi {
    /// <summary>Method group prefix.</summary>
    string Prefix { get; }
}


/// <summary>
/// Optional lifecycle hooks for bridge APIs that need to talk to the window host.
/// </summary>
public interface IBridgeApiLifecycle {
    /// <summary>Called once the host is ready; the API may keep a reference to <paramref name="host"/>.</summary>
    void OnHostReady(BridgeHost host);

    /// <summary>Called when the window is about to close.</summary>
    void OnWindowClosing();
}
