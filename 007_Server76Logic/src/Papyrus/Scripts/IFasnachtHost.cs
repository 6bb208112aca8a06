using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// The Papyrus-visible surface of event 52 — what the old quest script and the donation-station
/// sale script reached through <c>self</c> and their kitchen refs. Only the calls that exist in
/// both hosts are here.
/// </summary>
public interface IFasnachtHost
{
    /// <summary>The sending quest's id (<c>self.GetFormID()</c>).</summary>
    uint QuestFormId { get; }
    uint QuestInstanceId { get; }
    /// <summary><c>GetReferenceAliasByID(aliasId).GetReference().GetFormID()</c>: the kitchen refs.</summary>
    uint AliasReference(int aliasId);
    /// <summary>
    /// Every member here must exist in both hosts, since each host implements this one interface.
    /// </summary>
    void Donated(uint item, uint count, Actor player);
    void Decorated(uint station, uint marker, ushort stage);
}
