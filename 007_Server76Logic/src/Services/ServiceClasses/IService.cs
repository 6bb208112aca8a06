/*
 * Disposable service with Init, Tick(deltaSeconds) and a settable InitComplete flag.
 */
using System;

namespace Server76.Logic.Services.ServiceClasses
{
  public interface IService : IDisposable
  {
    void Tick(float deltaSeconds);
    void Init();
    bool InitComplete { get; set; }
  }
}
