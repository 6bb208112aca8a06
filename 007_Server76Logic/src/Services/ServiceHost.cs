/*
 * Keeps one shared instance per service type in a process-wide registry, creates and initializes
 * services on demand, drives their per-frame ticks and tears them down. GetService builds an
 * instance, has CommandService scan it, adds it to the map, then runs Init and marks it complete.
 * Register inserts an instance directly and skips all of those steps. ToggleUpdateTick adds a
 * registered service to, or removes it from, the list that Tick walks in insertion order; Tick
 * times each call and publishes the name of the service it is running. Dispose, Destroy and Unload
 * dispose and drop services, and DisableDispose withholds a type's Dispose call only from the bulk
 * Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Services;

public static class ServiceHost
{
    /// <summary>
    /// A plain list with no locking: ToggleUpdateTick, Destroy and Dispose change it, and Tick
    /// enumerates it.
    /// </summary>
    private static readonly List<IService> updateableServices = new();
    /// <summary>
    /// Keyed by the exact type argument used when a service was stored, so a lookup matches only
    /// that same type argument. Dispose replaces the whole map.
    /// </summary>
    private static ConcurrentDictionary<Type, IService> services = new();
    /// <summary>
    /// The stored value is always true; only whether the key is present is checked.
    /// </summary>
    private static readonly Dictionary<Type, bool> disabledDispose = new();

    /// <summary>Name of the service whose Tick is currently executing, or null when idle.
    /// Written by Tick.</summary>
    public static volatile string CurrentTickService;

    /// <summary>Stopwatch timestamp (Stopwatch.GetTimestamp()) at which CurrentTickService began.</summary>
    public static long CurrentTickServiceStartedTicks;

    public static string ProfileData { get; set; }

    /// <summary>
    /// Creates and initializes a service on first request. The instance enters the map before Init
    /// runs, so a request for the same service from inside Init gets it back instead of creating
    /// another. Returns null when the service is absent and creation is off.
    /// Callers also name these: createIfMissing/autoCreate (as createIfNotExist), nofail (neither
    /// create nor log), log; requireRunning, throwWhenNull, throwIfMissing, throwOnServiceIsNull
    /// and assertEnabled throw when no service results, assertInitialized when its Init has not
    /// completed; required and start create; fromAnyThread changes nothing, as the registry is thread-safe.
    /// </summary>
    public static T GetService<T>(bool createIfNotExist = true, bool dontLogError = false,
        bool createIfMissing = true, bool autoCreate = true, bool nofail = false, bool log = true,
        bool required = false, bool requireRunning = false, bool throwWhenNull = false, bool throwIfMissing = false,
        bool throwOnServiceIsNull = false, bool assertEnabled = false, bool assertInitialized = false,
        bool fromAnyThread = true, bool start = false) where T : ServiceBase
    {
        // Creation stays on only if all create flags agree and nofail is off; for example,
        // autoCreate false turns it off even when createIfNotExist is true.
        createIfNotExist &= createIfMissing && autoCreate && !nofail;
        dontLogError |= nofail || !log;
        // The recursive call passes only the two resolved flags, so it takes the plain path below
        // and cannot loop back here. The map holds an instance before Init ends, so another thread
        // can receive one whose InitComplete is still false; assertInitialized catches that case.
        if (requireRunning || throwWhenNull || throwIfMissing || throwOnServiceIsNull || assertEnabled || assertInitialized)
        {
            var found = GetService<T>(createIfNotExist, dontLogError);
            if (found == null || (assertInitialized && !found.InitComplete))
                throw new InvalidOperationException($"Service {typeof(T).Name} is not running.");
            return found;
        }
        // Forces creation even when nofail or a false create flag turned it off above.
        createIfNotExist |= required || start;
        var type = typeof(T);
        var instance = default(T);
        if (!services.TryGetValue(type, out var svc))
        {
            if (createIfNotExist)
            {
                Logging.Write(LogLevel.DEV, "ServiceHost: Creating Service {0} Instance", typeof(T).Name);
                instance = TypeHelpers.GetInstance<T>(typeof(T));

                // TryAdd fails when another thread stored the type first. The recursive call then
                // returns that instance, and the one just built is dropped without its Init
                // running.
                if (services.TryAdd(typeof(T), instance))
                {
                    Logging.Write(LogLevel.DEV, "ServiceHost: - Service {0} Init call", typeof(T).Name);
                    // CommandService is never scanned by itself. For any other service, this call
                    // creates CommandService first if it is missing, so Scan runs before the new
                    // service's Init.
                    if (instance is not CommandService)
                    {
                        Logging.Write(LogLevel.DEV, "ServiceHost: - Service {0} Command scan", typeof(T).Name);
                        GetService<CommandService>().Scan(instance);
                    }

                    var _svc = (IService)instance;
                    _svc.Init();
                    // Set only after Init returns; if Init throws, the instance stays in the map
                    // with InitComplete false.
                    _svc.InitComplete = true;
                }
                else
                    return GetService<T>(createIfNotExist, dontLogError);
            }
            else if (!dontLogError)
                Logging.Write(LogLevel.ERROR, "ServiceHost: ! Tried to access service {0} but it was not instanced yet.",
                    typeof(T).Name);
        }
        else
        {
            // A null entry comes from Register given a value that is not an IService. The entry is
            // removed and creation is retried with the default flags.
            if (svc == null && createIfNotExist)
            {
                services.TryRemove(type, out _);
                return GetService<T>();
            }

            instance = (T)svc;
        }

        return instance;
    }

    public static void DumpActiveServices()
    {
        Logging.Write(LogLevel.DEV, "ServiceHost: Dumping services");
        foreach (var svc in services)
            Logging.Write(LogLevel.DEV, "ServiceHost: Service {0}\r\nContent: {1}\r\n", svc.Key.Name,
                ObjectToString.ToString(svc.Value, null, "", 0, false));
    }

    public static void Register<T>(T reference)
    {
        // Overwrites any existing entry without disposing it, and skips the command scan, Init and
        // InitComplete.
        services[typeof(T)] = reference as IService;
        Logging.Write(LogLevel.DEV, "ServiceHost: Registered {0} as Service", typeof(T).Name);
    }

    public static void ToggleUpdateTick<T>(T reference, bool enableTick) where T : IService
    {
        // Only types already in the registry can tick, and because the check uses typeof(T), T
        // must be the same type the service was stored under.
        if (services.ContainsKey(typeof(T)))
        {
            var hasTickRegistered = updateableServices.Contains(reference);
            if (!enableTick & hasTickRegistered)
            {
                Logging.Write(LogLevel.DEV, "ServiceHost: Disabled Update Tick for service {0}", typeof(T).Name);
                updateableServices.Remove(reference);
            }
            else if (enableTick && !hasTickRegistered)
            {
                Logging.Write(LogLevel.DEV, "ServiceHost: Enabled Update Tick for service {0}", typeof(T).Name);
                updateableServices.Add(reference);
            }
        }
    }

    public static bool ServiceExists<T>()
    {
        var type = typeof(T);
        return services.ContainsKey(type);
    }

    public static void Dispose()
    {
        Logging.Write(LogLevel.OK, "ServiceHost: Closing services...");
        // Works on a snapshot, so the map can change during the loop. An exception from one
        // service is logged and the remaining services are still disposed.
        foreach (var svc in services.ToList())
            if (!disabledDispose.ContainsKey(svc.Key))
            {
                Logging.Write(LogLevel.DEV, "ServiceHost: Service {0} is being removed.", svc.Key.Name);
                try
                {
                    svc.Value?.Dispose();
                }
                catch (Exception e)
                {
                    Logging.Write(LogLevel.ERROR, "ServiceHost: Failed to close service {0} due to error {1}",
                        svc.Key.Name, e.ToString());
                }
            }

        // Services marked by DisableDispose are dropped here too, just without their Dispose call,
        // and all flags are cleared for the next run.
        disabledDispose.Clear();
        updateableServices.Clear();
        services.Clear();
        GC.Collect();
        services = new ConcurrentDictionary<Type, IService>();
    }

    public static void Destroy<T>()
    {
        Logging.Write(LogLevel.DEV, "ServiceHost: Destroying service {0}", typeof(T).Name);
        // Because the flag is cleared first, Destroy disposes a service even after DisableDispose
        // was called for it.
        disabledDispose.Remove(typeof(T));
        if (services.ContainsKey(typeof(T)))
        {
            // If Dispose throws, the entry stays in both the map and the tick list.
            services[typeof(T)]?.Dispose();
            if (services.TryRemove(typeof(T), out var cs))
            {
                updateableServices.Remove(cs);
                cs = null;
            }
        }

        GC.Collect();
    }

    /// <summary>
    ///     Disables disposal of a given service. Used for embedded servers mostly.
    /// </summary>
    public static void DisableDispose<T>()
    {
        if (!disabledDispose.ContainsKey(typeof(T)))
        {
            Logging.Write(LogLevel.DEV, "ServiceHost: Disabling automatic disposal of service [{0}]", typeof(T).Name);
            disabledDispose.Add(typeof(T), true);
        }
    }

    /// <summary>Ticks every enabled service and returns each service's measured
    /// tick cost in milliseconds.</summary>
    public static Dictionary<string, float> Tick(float deltaSeconds)
    {
        var timings = new Dictionary<string, float>();
        try
        {
            // Cached List<IService> in deterministic order, kept in sync by ToggleUpdateTick.
            foreach (var svc in updateableServices)
            {
                // Timings are keyed by runtime class name, so two services with the same class
                // name share one entry and the last one wins.
                var name = svc.GetType().Name;
                CurrentTickService = name;
                var started = Stopwatch.GetTimestamp();
                CurrentTickServiceStartedTicks = started;
                // One try wraps the whole loop, so an exception from any service ends the pass:
                // later services are not ticked and only the timings gathered so far are returned.
                // A service Tick that toggles ticking or destroys a service changes the list
                // mid-loop, which makes the enumerator throw with the same result.
                svc.Tick(deltaSeconds);
                // Converts elapsed timestamps to milliseconds; for example, 25,000 elapsed with a
                // Frequency of 10,000,000 gives 25,000 × 1000 / 10,000,000 = 2.5 ms.
                timings[name] = (float)((Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency);
            }
        }
        catch (Exception e)
        {
            Logging.Write(LogLevel.ERROR, "Error during ServiceHost Tick error {0}", e);
        }
        finally
        {
            // Cleared even after an exception, so the name is never stale once Tick returns.
            CurrentTickService = null;
        }

        return timings;
    }

    public static void Unload<T>()
    {
        if (services.ContainsKey(typeof(T)))
        {
            // Unlike Destroy, this leaves the tick list and the disposal flag untouched, and it
            // disposes even a type marked by DisableDispose.
            services[typeof(T)]?.Dispose();
            services.TryRemove(typeof(T), out _);
            GC.Collect();
            return;
        }

        // The disposal flag only selects which error message is logged when the type is not
        // registered.
        if (disabledDispose.ContainsKey(typeof(T)))
            Logging.Write(LogLevel.ERROR,
                "ServiceHost: Trying to dispose of {0} but it is tagged as not disposable", typeof(T).Name);
        else
            Logging.Write(LogLevel.ERROR,
                "ServiceHost: Trying to dispose of {0} but it's not been initialized yet", typeof(T).Name);
    }
}
