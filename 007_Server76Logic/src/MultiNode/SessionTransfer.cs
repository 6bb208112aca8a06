using System.Collections.Generic;
using Server76.Logic.Data.Models;

namespace Server76.Logic.MultiNode;

/// <summary>
/// The full portable state of a flowing session: the account row, the player, and the matched
/// pair of save rows. The player and saves travel as their <c>ExportState</c> JSON rather than
/// as CouchDB documents, so this is the same serialisation the object store writes — one
/// representation of "a character", whether it is at rest or moving between nodes.
///
/// The adventure and Nuclear Winter saves belong together and are carried together: a character
/// on a server-wide matchmaking set arrives with both saves sharing one instance id, and sending
/// one without the other would leave the receiving node unable to rejoin that set.
/// </summary>
public sealed record SessionTransferPayload(
    TransferAccount Account,
    uint PlayerId,
    string PlayerJson,
    string AdventureSaveJson,
    string NuclearWinterSaveJson,
    IReadOnlyList<TransferredSeason>? Seasons = null,
    // PS4 consumable purchases this account has bought but not yet been credited. Carried here,
    // not once per save like the expansion-pack flags, because the balance is wallet state: the
    // next match creates the player's active save from whichever node answers, and a flow target
    // that has no balance has to take it from this payload rather than from storage.
    IReadOnlyList<MtxConsumablePurchase>? ConsumablePurchases = null,
    // Session-local: this Nuclear Winter session wants one more player than are online. Parked here
    // for the node the character lands on — it arrives at a socket-less relay whose own CommandProcessor
    // is the one that would consume the flag. Not persisted anywhere.
    bool NuclearWinterTeamFill = false);

/// <summary>
/// A flowing session addressed to the node and world it is moving to, under the ticket the
/// target parks it by.
/// </summary>
public sealed record SessionTransfer(
    string Ticket,
    string NodeId,
    System.Guid InstanceId,
    int WorldId,
    SessionTransferPayload Payload);
