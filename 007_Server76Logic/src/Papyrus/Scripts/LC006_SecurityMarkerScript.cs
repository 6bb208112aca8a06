/*
 * Session activation, Init and Dispose are empty overrides, so activating an object with this
 * script changes nothing. The object and actor Run overloads are inherited from ScriptBase.
 */
namespace Server76.Logic.Papyrus.Scripts
{
    using global::Server76.Logic.ESM.SubSignatures;
    using global::Server76.Logic.NetworkHandling;
    using global::Server76.Logic.Services.ServiceClasses;
    using global::Server76.Logic.World.Classes;

    public class LC006_SecurityMarkerScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
    {
        public override void Run(AccountSession session, TesObject tesObject)
        {
        }

        public override void Init()
        {
        }

        public override void Dispose()
        {
        }
    }
}
