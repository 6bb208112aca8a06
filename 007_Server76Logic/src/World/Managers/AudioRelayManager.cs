/*
 * Hands an actor's sound to the world simulation's noise emitter; a null actor, world state or
 * simulation means nothing is emitted.
 */
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System.Numerics;

namespace Server76.Logic.World.Managers
{
    public class AudioRelayManager
    {
        public void TriggerSound(Actor soundOrigin, Vector3 position, SoundTypes types)
        {
            soundOrigin?.worldState?.WorldSim?.EmitNoise(soundOrigin, position, types);
        }
    }
}
