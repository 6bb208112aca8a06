using System;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Services;

// The host calls Tick() once per world tick for services registered with
// ToggleUpdateTick, times it, and exceptions are caught and logged.
public abstract class ServiceBase : IService, IDisposable
{
    public bool Disposing { get; private set; }
    public bool Disposed { get; private set; }
    /// <summary>
    /// ServiceHost.GetService sets this after Init returns. It stays false for services added
    /// through Register.
    /// </summary>
    public bool InitComplete { get; set; }

    public abstract void Init();

    public virtual void Tick(float deltaSeconds)
    {
    }

    public virtual void Dispose()
    {
        Disposing = true;
        Disposed = true;
        GC.SuppressFinalize(this);
    }

    protected ServiceBase()
    {
    }
}
