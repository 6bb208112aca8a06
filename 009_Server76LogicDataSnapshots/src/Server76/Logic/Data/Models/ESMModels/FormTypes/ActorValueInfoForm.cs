/*
 * Holds one actor value definition: text fields, a default value with min and max, and flag and
 * type enums cast directly from raw uint inputs. Four constructors exist: a full one that also
 * fills the TESForm base, a copy constructor, an empty one, and one that sets only the value
 * fields. The text fields and the keyword and list ids carry ToStringExclude.
 */
using Server76.Common.Attributes;
using Server76.Logic.Common.FormTypes;
using Server76.Common.Common;

namespace Server76.Logic.Data.Models.ESMModels.FormTypes;

public class ActorValueInfoForm : TESForm
{
    [ToStringExclude]
    public string? Abbreviation { get; set; }

    [ToStringExclude]
    public string? Description { get; set; }

    [ToStringExclude]
    public string? DURL { get; set; }

    public float DefaultValue { get; set; }

    public float MinValue { get; set; }

    public float MaxValue { get; set; }

    public ActorValueFlags Flags { get; set; }

    public ActorValueType Type { get; set; }

    public ActorValueNetworkingFlags NetworkingFlags { get; set; }

    [ToStringExclude]
    public uint ActorValueKeyword { get; set; }

    [ToStringExclude]
    public uint AssociatedList { get; set; }

    /// <summary>
    /// The base receives FormType.ActorValueInfo, formID, editorID and name, with 0 for the other
    /// arguments; Description and DURL are not assigned here.
    /// </summary>
    public ActorValueInfoForm(string editorID, string name, string abbreviation, float defaultValue, float minValue, float maxValue, uint flags, uint type, uint networkingFlags, uint actorValueKeyword, uint associatedList, uint formID) : 
        base(FormType.ActorValueInfo, formID, editorID, 0, name, 0, 0)
    {
        Abbreviation = abbreviation;
        DefaultValue = defaultValue;
        MinValue = minValue;
        MaxValue = maxValue;
        // These casts do not check that the value is a defined enum member, so bits with no name
        // are kept as they are.
        Flags = (ActorValueFlags)flags;
        Type = (ActorValueType)type;
        NetworkingFlags = (ActorValueNetworkingFlags)networkingFlags;
        ActorValueKeyword = actorValueKeyword;
        AssociatedList = associatedList;
    }
    
    /// <summary>
    /// Copies every value field except Description and DURL; EditorID and DisplayName are assigned
    /// again after the base call.
    /// </summary>
    public ActorValueInfoForm(ActorValueInfoForm av) :
        base(av.FormType, av.FormID, av.EditorID, av.Name, av.DisplayName, av.FormVersion, av.FormFlags)
    {
        EditorID = av.EditorID;
        DisplayName = av.DisplayName;
        Abbreviation = av.Abbreviation;
        DefaultValue = av.DefaultValue;
        MinValue = av.MinValue;
        MaxValue = av.MaxValue;
        Flags = av.Flags;
        Type = av.Type;
        NetworkingFlags = av.NetworkingFlags;
        ActorValueKeyword = av.ActorValueKeyword;
        AssociatedList = av.AssociatedList;
    }
    
    public ActorValueInfoForm()
    { }

    /// <summary>
    /// Sets only the actor value fields; base form data such as FormID is left as the base
    /// parameterless constructor sets it.
    /// </summary>
    public ActorValueInfoForm(string? abbreviation, float defaultValue, float minValue, float maxValue, uint flags, uint type, uint networkingFlags, uint actorValueKeyword, uint associatedList)
    {
        Abbreviation = abbreviation;
        DefaultValue = defaultValue;
        MinValue = minValue;
        MaxValue = maxValue;
        Flags = (ActorValueFlags)flags;
        Type = (ActorValueType)type;
        NetworkingFlags = (ActorValueNetworkingFlags)networkingFlags;
        ActorValueKeyword = actorValueKeyword;
        AssociatedList = associatedList;
    }
}
