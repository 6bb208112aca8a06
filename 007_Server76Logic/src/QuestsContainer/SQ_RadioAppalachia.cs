using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Quest.Base;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// Station quests override only the quest index and station message. Everything else comes from
    /// RadioStationQuestBase.
    /// </summary>
    public class SQ_RadioAppalachia : Quest.Base.RadioStationQuestBase
    {
        //only need to override two variables, all the remaining logic is handled by base classes
        protected override Quests RadioQuestIndex => Quests.GQ_RadioAppalachia; // = 297
        protected override MessagesForms StationName => MessagesForms.AppalachianRadio;
    }
    public class SQ_RadioClassical : Quest.Base.RadioStationQuestBase
    {
        //only need to override two variables, all the remaining logic is handled by base classes
        protected override Quests RadioQuestIndex => Quests.GQ_RadioClassical; // = 546
        protected override MessagesForms StationName => MessagesForms.SomelluComissionsForklift;
    }
}
