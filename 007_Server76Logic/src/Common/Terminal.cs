/*
 * Describes a terminal record keyed by FormID as lists of submenu and body text entries, each
 * pointing at a submenu form and carrying a list of conditions. Each condition holds a type, a
 * comparison value, a Papyrus function index, a run-on target, and several form IDs and values
 * that serve as its parameters.
 */
using System.Collections.Generic;
using Server76.Common;
using Server76.Common.Storage;
using Server76.Logic.Papyrus;
using Server76.Logic.Papyrus.Enums;
namespace Server76.Logic.Common
{
    public class TerminalNetIndexData
    {
        [PrimaryKey]
        public uint FormID { get; set; }
        public List<TerminalSubMenu> subMenus { get; set; } = new List<TerminalSubMenu>();
        public List<TerminalBody> bodyText { get; set; } = new List<TerminalBody>();
    }
    public class TerminalSubMenu
    {
        /// <summary>
        /// Submenu entries are keyed by index, while TerminalBody's index carries no key attribute.
        /// </summary>
        [PrimaryKey]
        public uint index { get; set; }
        public uint submenuFormID { get; set; }
        public List<EvalConditions> Conditions { get; set; } = new List<EvalConditions>();
    }
    public class TerminalBody
    {
        public uint index { get; set; }
        public uint submenuFormID { get; set; }
        public List<EvalConditions> Conditions { get; set; } = new List<EvalConditions>();
    }
    public class EvalConditions
    {
        /// <summary>
        /// Full namespaces stop Common from resolving to this namespace.
        /// </summary>
        public Server76.Common.Common.ConditionType ConditionType { get; set; }
        public float ComparisonValue { get; set; }
        public PapyrusFunctionIndex PapyrusFunction { get; set; }
        public Server76.Common.Common.ConditionRunOn RunOn { get; set; }
        public uint GlobalID { get; set; }
        public uint QuestID { get; set; }
        public uint AVIFID { get; set; }
        public uint ReferenceableObjectID { get; set; }
        public uint LocationRefTypeID { get; set; }
        public uint KeywordID { get; set; }
        public uint QuestStage { get; set; }
        public Server76.Common.Common.ActorSex Sex { get; set; }
    }
}
