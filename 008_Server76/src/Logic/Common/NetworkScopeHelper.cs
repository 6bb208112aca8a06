using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Server76.Logic.Common;

public static class NetworkScopeHelper
{
    public static IPAddress GetNetworkConnectionScope()
    {
        switch (Settings.Instance.RunServerAs)
        {
            case Settings.RunServerAsTypes.LAN:
                return IPAddress.Any;
            case Settings.RunServerAsTypes.Internet:
                return IPAddress.Any;
            case Settings.RunServerAsTypes.Local:
            default:
                return IPAddress.Loopback;
        }
    }

    public static bool CanConnect(IPAddress remoteIP)
    {
        if (Settings.Instance.RunServerAs == Settings.RunServerAsTypes.Internet)
        {
            return true;
        }
        else if (Settings.Instance.RunServerAs == Settings.RunServerAsTypes.LAN)
        {
            return (remoteIP.ToString() == "127.0.0.1") || IsLanIP(remoteIP);
        }
        else
        {
            return remoteIP.ToString() == "127.0.0.1";
        }
    }

    public static bool IsLanIP(IPAddress address)
    {
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            foreach (var unicastInfo in adapter.GetIPProperties().UnicastAddresses)
            {
                // Skips IPv6 addresses and entries without an IPv4 mask, so only IPv4 subnets are
                // compared.
                if (unicastInfo.IPv4Mask != null && unicastInfo.Address.AddressFamily == AddressFamily.InterNetwork)
                {
                    if (CheckMask(unicastInfo.Address, unicastInfo.IPv4Mask, address))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    public static bool CheckMask(IPAddress address, IPAddress mask, IPAddress target)
    {
        if (mask == null)
        {
            return false;
        }

        byte[] ba = address.GetAddressBytes();
        byte[] bm = mask.GetAddressBytes();
        byte[] br = target.GetAddressBytes();

        if (ba.Length != bm.Length || bm.Length != br.Length)
        {
            return false;
        }

        for (int i = 0; i < ba.Length; i++)
        {
            int m = bm[i];

            int a = ba[i] & m;
            int b = br[i] & m;
            if (a != b)
            {
                return false;
            }
        }

        return true;
    }
}
