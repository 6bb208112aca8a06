/*
 * Sends one ICMP echo to the host and returns its round-trip time in milliseconds, or -1 if
 * sending throws.
 */
using System.Net.NetworkInformation;

namespace Server76.Logic.Common;

public static class PingHost
{
    public static int Ping(string nameOrAddress)
    {
        try
        {
            Ping pinger = new Ping();
            PingReply reply = pinger.Send(nameOrAddress);

            return (int)reply.RoundtripTime;
        }
        catch
        {
            return -1;
        }
    }
}
