using Jint;
using Jint.Constraints;
using Jint.Native;
using Server76.Logic.Common;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ModSupport;

public sealed class ModContext : IDisposable
{
    public ModContext(string entryPoint, WorldStateService worldNode, ModEventBus events = null, string modName = null, ModCommandRegistry commands = null)
    {
        // Without an explicit name, the mod is named after its entry file without the extension,
        // so "foo.js" becomes "foo".
        this.modName = modName ?? Path.GetFileNameWithoutExtension(entryPoint);
        this.World = worldNode;

        // Mod code runs on the game thread, so guard against a mod that spins: bound
        // recursion, time and memory.
        this.engine = new Engine(options =>
        {
            options.LimitRecursion(ModContext.RecursionLimit);
            options.TimeoutInterval(ModContext.CallTimeout);
            options.LimitMemory(ModContext.MemoryLimitBytes);
        });

        // this is how we expose c# methods to scripts - it gets done from the point of view of the .net object and then translated into a js object
        this.engine.SetValue("world", worldNode);
        this.engine.SetValue("game", new ModGameApi(worldNode));
        this.engine.SetValue("log", new ModContextLogWriter(this.modName));
        this.engine.SetValue("system", new ModContextSystemFunctions());
        this.engine.SetValue("api", new ModApi(this, events, commands));
        
        // The top-level script runs once, here. Handlers and timers it registers exist before
        // onInit is called.
        try
        {
            // whatever is in body of mod eg. "api.on("dragonTold", dragonHandler);" gets executed once at load
            this.engine.Execute(File.ReadAllText(entryPoint));
        }
        catch (Exception exception)
        {
            // a mod that fails to load quarantines itself - its handlers stay owned by a faulted context 
            // so events no-op - and never damages the host or the other mods loaded beside it.
            this.Faulted = true;
            Logging.Write(LogLevel.ERROR, "Mod [{0}] failed to load: {1}", this.modName, exception.Message);
            // Returning leaves initFunction and tickFunction null, so CallInit and CallTick do
            // nothing for this mod.
            return;
        }

        // onInit and onTick are looked up once, after load, so they must be top-level globals.
        // Reassigning them later has no effect.
        this.initFunction = this.GetCallable("onInit");
        this.tickFunction = this.GetCallable("onTick");
    }

    private JsValue GetCallable(string name)
    {
        var function = this.engine.GetValue(name);
        return function is not null && !function.IsUndefined() && function.IsObject() ? function : null;
    }

    public string ModName => this.modName;

    /// <summary>true once the mod threw or ran out of time/memory/stack - it no-ops from then on.</summary>
    public bool Faulted { get; private set; }

    /// <summary>
    /// error reporting | runs the exposed js function (entry point) if not null
    /// 
    /// </summary>
    public void CallInit()
    {
        this.Invoke(this.initFunction, "onInit");
    }

    /// <summary>
    /// error reporting | ticks js function (entry point) if not null - whatever is in body of mod eg. "function onTick(deltaTime) {}" on game thread
    /// 
    /// and also runs timers
    /// </summary>
    public void CallTick(float deltaTime)
    {
        // onTick runs before the timers. If it faults, the loop condition stops the timers on this
        // same tick.
        this.Invoke(this.tickFunction, "onTick", deltaTime);

        // Count is re-read every iteration, so a timer added by a callback is also advanced in the
        // same pass.
        for (var i = 0; i < this.timers.Count && !this.Faulted; i++)
        {
            var timer = this.timers[i];
            timer.Elapsed += deltaTime;
            if (timer.Elapsed >= timer.Interval)
            {
                // Elapsed is reset to 0, so any overshoot is dropped and a timer fires at most
                // once per tick. For example, with a 1.0 s interval and 0.4 s ticks, it fires at
                // 1.2 s, giving a 1.2 s period.
                timer.Elapsed = 0;
                this.InvokeCallback(timer.Callback);
            }
        }
    }

    /// <summary>register a repeating callback in seconds (used by ModApi.every)</summary>
    public void AddTimer(double seconds, JsValue callback)
    {
        // A null callback or a non-positive interval is ignored. Timers are never removed, short
        // of Dispose.
        if (callback is null || seconds <= 0)
        {
            return;
        }

        this.timers.Add(new ModTimer { Interval = seconds, Callback = callback });
    }

    /// <summary>error reporting | invokes a js callback (used for mod exposed events) on game thread</summary>
    public void InvokeCallback(JsValue callback, params object[] args)
    {
        // Once Faulted is set, every entry point returns early, including after Dispose.
        if (this.Faulted || callback is null)
        {
            return;
        }

        try
        {
            // Exceeding the recursion, time or memory limits throws here, and that faults the mod.
            lock (this.engine)
                this.engine.Invoke(callback, args);
        }
        catch (Exception exception)
        {
            // a throwing handler faults the whole mod: timers and event subscriptions all stop with it.
            this.Faulted = true;
            Logging.Write(LogLevel.ERROR, "Mod [{0}] handler error (mod disabled): {1}", this.modName, exception.Message);
        }
    }

    /// <summary>
    /// error reporting | invokes a command callback with the plain object context and returns its stringified
    /// return value (null when none), relayed to the invoking client as a system message
    /// </summary>
    public string InvokeCommand(JsValue callback, object context)
    {
        if (this.Faulted || callback is null)
        {
            return null;
        }

        try
        {
            // Commands come from the console and chat threads while the game thread ticks the
            // same engine, which runs one call at a time.
            lock (this.engine)
            {
                var result = this.engine.Invoke(callback, context);
                return result is not null && !result.IsUndefined() && !result.IsNull() ? result.ToString() : null;
            }
        }
        catch (Exception exception)
        {
            this.Faulted = true;
            Logging.Write(LogLevel.ERROR, "Mod [{0}] command error (mod disabled): {1}", this.modName, exception.Message);
            return null;
        }
    }

    private void Invoke(JsValue function, string name, params object[] args)
    {
        if (this.Faulted || function is null)
        {
            return;
        }

        try
        {
            lock (this.engine)
                this.engine.Invoke(function, args);
        }
        catch (Exception exception)
        {
            this.Faulted = true;
            // Unlike the other handlers, this logs the whole exception, not just its message.
            Logging.Write(LogLevel.ERROR, "Mod [{0}] {1} error (mod disabled): {2}", this.modName, name, exception);
        }
    }

    /// <summary>
    /// converts stored values i.e. strings, lists or dicts into js data types
    /// </summary>
    public JsValue ToJsValue(object value)
    {
        // Only string, bool and double map directly. Other value types go through Jint's
        // FromObject, and lists and dictionaries are converted recursively.
        return value switch
        {
            null => JsValue.Undefined,
            string text => text,
            bool flag => flag,
            double number => number,
            List<object> list => new JsArray(this.engine, [.. list.Select(this.ToJsValue)]),
            IDictionary<string, object> dictionary => this.DictToJs(dictionary),
            _ => JsValue.FromObject(this.engine, value)
        };
    }

    private JsObject DictToJs(IDictionary<string, object> dictionary)
    {
        var dict = new JsObject(this.engine);
        foreach (var (key, v) in dictionary)
        {
            dict.FastSetDataProperty(key, this.ToJsValue(v));
        }

        return dict;
    }

    // enough rope to stop a `while(true){}` hang or a leak, which is all this is for.
    private const long MemoryLimitBytes = 256L * 1024 * 1024;
    private const int RecursionLimit = 64;
    private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(5);

    private readonly string modName;
    private readonly Engine engine;
    private readonly JsValue initFunction;
    private readonly JsValue tickFunction;
    private readonly List<ModTimer> timers = [];

    internal WorldStateService World { get; }

    private sealed class ModTimer
    {
        public double Interval;
        public double Elapsed;
        public JsValue Callback;
    }

    public void Dispose()
    {
        // Faulted is set before the engine is disposed, so later event or timer calls return
        // instead of using it.
        this.Faulted = true;
        this.timers.Clear();
        this.engine?.Dispose();
        GC.SuppressFinalize(this);
    }
}
