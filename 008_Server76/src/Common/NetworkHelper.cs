using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Server76.Logic.Common;

namespace Server76.Common;

public static class NetworkHelper
{
    /// <summary>
    /// The first IPv4 address the machine's own host name resolves to, else 127.0.0.1.
    /// </summary>
    public static string GetIP()
    {
        try
        {
            return Dns.GetHostAddresses(Dns.GetHostName())
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))?.ToString()
                ?? IPAddress.Loopback.ToString();
        }
        catch (SocketException)
        {
            return IPAddress.Loopback.ToString();
        }
    }

    /// <summary>
    /// The IPv4 address of the first running, non-loopback interface that has one, else 127.0.0.1.
    /// </summary>
    public static string GetLANIP()
    {
        foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            UnicastIPAddressInformation address = adapter.GetIPProperties().UnicastAddresses
                .FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork);
            if (address != null) return address.Address.ToString();
        }

        return IPAddress.Loopback.ToString();
    }

    /// <summary>
    /// A TCP port in [min, max) that nothing listens on now.
    /// </summary>
    public static int GetAvailablePort(int min, int max)
    {
        var used = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Select(e => e.Port).ToHashSet();
        for (int attempt = 0; attempt < 100; attempt++)
        {
            int port = MersenneRandom.Random(min, max);
            if (used.Contains(port)) continue;
            try
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                listener.Stop();
                return port;
            }
            catch (SocketException)
            {
            }
        }

        throw new InvalidOperationException($"No free port between {min} and {max}.");
    }

    /// <summary>
    /// The address a client at origin reaches this server by: loopback for a local client, the LAN
    /// address for one on the local network, else OverrideIP or ExternalIP. Secure URLs use the
    /// HTTPS port, plain ones the local HTTP port.
    /// </summary>
    public static string GetAccessableURI(string origin, bool secure = false)
    {
        SettingsContainer settings = Settings.Instance;
        string host = settings.OverrideIP;
        if (string.IsNullOrWhiteSpace(host))
        {
            host = IPAddress.TryParse(origin, out IPAddress address) && IPAddress.IsLoopback(address)
                ? IPAddress.Loopback.ToString()
                : address != null && NetworkScopeHelper.IsLanIP(address) ? GetLANIP() : settings.ExternalIP;
        }

        return secure ? $"https://{host}:{settings.HttpsPort}" : $"http://{host}:{settings.LocalHttpPort}";
    }

    /// <summary>
    /// Where a client finds the assets this server serves: its local HTTP port on loopback.
    /// </summary>
    public static string GetLoopbackAssetBase() => $"http://127.0.0.1:{Settings.Instance.LocalHttpPort}";

    /// <summary>
    /// A path is made absolute against the HTTPS port on loopback, and a loopback URL without a
    /// port gets it; other URLs, and empty ones, stay as they are.
    /// </summary>
    public static string EnsureHttpsPort(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return url;
        if (url.StartsWith('/')) return $"https://127.0.0.1:{Settings.Instance.HttpsPort}{url}";
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || !uri.IsLoopback || !uri.IsDefaultPort) return url;
        return new UriBuilder(uri) { Scheme = Uri.UriSchemeHttps, Port = Settings.Instance.HttpsPort }.Uri.ToString();
    }
}
