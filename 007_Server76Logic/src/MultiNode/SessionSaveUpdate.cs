using System;
using System.Collections.Generic;

namespace Server76.Logic.MultiNode;

/// <summary>
/// The state a flow owner has after running a command whose write-back landed where this session
/// cannot put it. The JSON aboard is exactly what the command left in the live objects — the same
/// <c>ExportState</c> a normal save persists — so the delegating node can strip its copy clean
/// instead of trusting its own post-command cleanup, which runs against state the target node
/// rebuilt rather than against anything here.
/// </summary>
public sealed record SessionSaveUpdate(
    string Ticket,
    string NodeId,
    Guid InstanceId,
    long Revision,
    bool Release,
    string AdventureSaveJson,
    string NuclearWinterSaveJson,
    string PlayerJson,
    bool DeleteCharacter = false,
    IReadOnlyList<TransferredSeason>? Seasons = null);
