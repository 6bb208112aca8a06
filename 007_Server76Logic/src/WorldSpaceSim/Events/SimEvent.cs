/*
 * Immutable record of one event: kind, location, centre, reach radius, source actor id, magnitude
 * and optional payload. SimEventBus delivers it to subscribed agents within Radius, except the
 * source.
 */
using System.Numerics;

namespace Server76.Logic.WorldSpaceSim.Events;

public sealed class SimEvent
{
	public SimEventKind Kind { get; }
	public uint LocationId { get; }
	public Vector3 Position { get; }
	public float Radius { get; }
	public uint SourceEntityId { get; }
	public float Magnitude { get; }
	public object Payload { get; }
	public SimEvent(SimEventKind kind, uint locationId, Vector3 position, float radius,
		uint sourceEntityId = 0, float magnitude = 0f, object payload = null)
	{
		Kind = kind;
		LocationId = locationId;
		Position = position;
		Radius = radius;
		SourceEntityId = sourceEntityId;
		Magnitude = magnitude;
		Payload = payload;
	}
}
