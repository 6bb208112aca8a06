/*
 * Keeps at most one registered host in a static field guarded by one lock, and starts, replaces or
 * stops its management service to match the current settings. The constructor registers the
 * instance and applies settings at once. ApplySettings can be called again whenever settings
 * change, Dispose unregisters and stops the service, and LocalUrl gives an address only while a
 * service is running.
 */
using Server76.Logic.Common;

namespace Server76.Logic.Management;

/// <summary>
/// Keeps the management interface running while it is enabled in the settings of a
/// main server. It has a lifecycle independent of the world so it remains usable
/// before a game starts.
/// </summary>
public sealed class ManagementHost : IDisposable
{
    private static readonly object Sync = new();
    private static ManagementHost current;
    private ManagementService service;
    private int port;

    public ManagementHost()
    {
        lock (Sync)
        {
            if (current != null)
            {
                throw new InvalidOperationException("Management host already exists.");
            }

            // Registered before ApplySettings, which returns early while current is null; if
            // starting fails, the error is logged and the host stays registered without a service.
            current = this;
            try
            {
                ApplySettings();
            }
            catch (Exception ex)
            {
                Logging.Write(LogLevel.Error, "Could not start server management: {0}", ex.Message);
            }
        }
    }

    public static string LocalUrl
    {
        get
        {
            lock (Sync)
            {
                return current?.service is { } active ? $"https://localhost:{current.port}/" : null;
            }
        }
    }

    public static void ApplySettings()
    {
        lock (Sync)
        {
            if (current == null)
            {
                return;
            }

            var settings = Settings.Instance;
            // Management turned off, or a secondary node configured, stops any running service.
            if (!settings.ManagementEnabled || settings.SecondaryNode != null)
            {
                current.service?.Dispose();
                current.service = null;
                return;
            }

            // A running service on an unchanged port is kept; a port change builds a new one.
            if (current.service != null && current.port == settings.ManagementPort)
            {
                return;
            }

            // The old service keeps running until the replacement's Init succeeds; on failure the
            // replacement is disposed and the error rethrown.
            var replacement = new ManagementService();
            try
            {
                replacement.Init();
            }
            catch
            {
                replacement.Dispose();
                throw;
            }
            current.service?.Dispose();
            current.service = replacement;
            current.port = settings.ManagementPort;
            // LocalUrl takes the same lock again, which works because C# locks are reentrant on
            // one thread.
            Logging.Write(LogLevel.Info, "Server management available at {0}", LocalUrl);
        }
    }

    public void Dispose()
    {
        lock (Sync)
        {
            // A second Dispose call does nothing once this instance is no longer registered.
            if (!ReferenceEquals(current, this))
            {
                return;
            }

            current = null;
            service?.Dispose();
            service = null;
        }
    }
}
