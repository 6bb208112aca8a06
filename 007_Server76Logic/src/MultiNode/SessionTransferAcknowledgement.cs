namespace Server76.Logic.MultiNode;

/// <summary>
/// The target's confirmation that it has parked the flowing session under <see cref="Ticket"/> and
/// finished reading it. Only on receipt of this does the source delete its database documents — a
/// transfer that loses this message is safe, because the source still has the session and the
/// database rows on its side.
/// </summary>
public sealed record SessionTransferAcknowledgement(string Ticket, string NodeId, System.Guid InstanceId);
