using System.Collections.Concurrent;
using Server76.Logic.Data.Models.ESMModels.FormTypes;

namespace Server76.Logic.Common.FormIDRemapper.FormIndexLists
{
    /// <summary>
    /// The actor value forms of the loaded game data, keyed by form ID. ActorValueComponentLists
    /// sorts them into the component lists.
    /// </summary>
    public static class ActorValues
    {
        public static ConcurrentDictionary<uint, ActorValueInfoForm> actorValueList { get; } = new ConcurrentDictionary<uint, ActorValueInfoForm>();
    }
}
