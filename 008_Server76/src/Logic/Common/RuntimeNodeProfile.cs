/*
 * Temporarily overlays a node profile on a SettingsContainer and takes it back on Dispose. The
 * constructor refuses to run while another profile is active. It snapshots six node settings, lets
 * ServerNodeConfiguration.ApplyProfile change them, snapshots them again, and registers itself as
 * ActiveNodeProfile. Restoring reverts only settings whose current value still equals the applied
 * snapshot. ForPersistence applies the same reversal to a JSON copy, so saved settings leave out
 * the overlay while the live object keeps it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Server76.Common;

namespace Server76.Logic.Common;

public sealed class RuntimeNodeProfile : IDisposable
{
    private readonly SettingsContainer settings;
    private readonly ServerNodeSettings original;
    private readonly ServerNodeSettings applied;
    /// <summary>
    /// Set through Interlocked.Exchange so that only the first Dispose call restores the settings.
    /// </summary>
    private int disposed;

    public RuntimeNodeProfile(SettingsContainer settings, string nodeId)
    {
        // Checked before anything changes, so a second profile leaves the active one and the
        // settings untouched.
        if (settings.ActiveNodeProfile is not null)
        {
            throw new InvalidOperationException("A runtime node profile is already active.");
        }

        this.settings = settings;
        this.original = Capture(settings);
        ServerNodeConfiguration.ApplyProfile(settings, nodeId);

        this.applied = Capture(settings);
        // Registered only after both snapshots exist. If ApplyProfile throws, no profile is left
        // marked active.
        settings.ActiveNodeProfile = this;
    }

    /// <summary>
    /// The lists are copied with ToList, so later in-place edits to the settings' lists do not
    /// change the snapshot. A null list stays null.
    /// </summary>
    private static ServerNodeSettings Capture(SettingsContainer source)
    {
        return new ServerNodeSettings
        {
            WorldType = source.ServerMode,
            UdpPort = source.UdpPort,
            AdvertisedHost = source.OverrideIP,
            Name = source.NodeDisplayName,
            EsmFiles = source.NodeEsmFiles?.ToList(),
            Plugins = source.NodePlugins?.ToList()
        };
    }

    private static bool Same(List<string> left, List<string> right)
    {
        // Null matches only null. Otherwise the comparison is element-wise and order-sensitive, so
        // ["a","b"] and ["b","a"] differ.
        return left is null ? right is null : right is not null && left.SequenceEqual(right);
    }

    /// <summary>
    /// Example: the profile changes UdpPort from 7000 to 7100. If the port is still 7100 here, it
    /// goes back to 7000. If something set it to 7200 meanwhile, it stays 7200.
    /// </summary>
    private void RemoveOverrides(SettingsContainer target)
    {
        // Compare against the captured post-profile state. Any later configuration, UI, or
        // plugin change is treated as explicit user intent and survives restoration.
        if (target.ServerMode == applied.WorldType)
        {
            target.ServerMode = original.WorldType;
        }

        if (target.NodeDisplayName == applied.Name)
        {
            target.NodeDisplayName = original.Name;
        }

        if (target.UdpPort == applied.UdpPort)
        {
            target.UdpPort = original.UdpPort;
        }

        if (target.OverrideIP == applied.AdvertisedHost)
        {
            target.OverrideIP = original.AdvertisedHost;
        }

        if (Same(target.NodeEsmFiles, applied.EsmFiles))
        {
            // Restores a fresh copy of the original list, so the target and the snapshot never
            // share one list instance.
            target.NodeEsmFiles = original.EsmFiles?.ToList();
        }

        if (Same(target.NodePlugins, applied.Plugins))
        {
            target.NodePlugins = original.Plugins?.ToList();
        }
    }

    internal SettingsContainer ForPersistence()
    {
        // Round-trip the live object instead of listing properties. New settings are persisted
        // automatically, and this class only knows the overlaid values.
        SettingsContainer copy = Json.Deserialize<SettingsContainer>(Json.Serialize(settings))
            ?? throw new InvalidOperationException("Could not snapshot host settings.");
        // Only the copy is reverted. The live settings keep the profile values until Dispose.
        RemoveOverrides(copy);
        return copy;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) == 1)
        {
            return;
        }

        RemoveOverrides(settings);
        // Cleared after the settings are reverted, so a new RuntimeNodeProfile can be created
        // afterwards.
        settings.ActiveNodeProfile = null;
    }
}
