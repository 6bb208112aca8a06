/*
 * Two 16-bit values with internal setters, so only this assembly assigns them.
 */
namespace Server76.Logic.ESM.Signatures {
    public class SetParentQuestStageStruct {
        public ushort OnBegin { get; internal set; }
        public ushort OnEnd { get; internal set; }
    }
}
