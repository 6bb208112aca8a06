/*
 * Internal script contract: Init, then three Run overloads on a TesObject (alone, with a session,
 * or with an actor), and Dispose.
 */
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
  internal interface IScript
  {
    void Init();
    void Run(AccountSession session, TesObject tesObject);
    void Run(TesObject tesObject);
    void Run(Actor actor, TesObject tesObject);
    void Dispose();
  }
}
