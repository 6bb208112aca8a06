/*
 * Tracks radio receivers by entity id and, for each one, picks a placed transmitter on a matching
 * frequency, then writes the choice into the receiver's RadioReceiverComponent and its core
 * snapshot Open flag. Configure registers or refreshes a receiver and applies it, Toggle flips its
 * active state and queues SetReceiversActive to everyone, and TransmitterChanged re-applies
 * matching receivers while dropping deleted ones. The transmitter list and its ref set are built
 * from the ESM on first use and then reused unchanged.
 */
using System.Collections.Concurrent;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Raw;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Common.Common;

namespace Server76.Logic.World.Managers;

public sealed class RadioReceiverManager {
	public const uint XrdoIgnoresDistance = 0x1;
	/// <summary>
	/// Frequencies match when they differ by at most this amount, so 96.0 matches 96.004 but not
	/// 96.006.
	/// </summary>
	public const float FrequencyTolerance = 0.005f;
	private readonly WorldStateService world;
	private List<Transmitter>? transmitters;
	private HashSet<uint>? transmitterRefs;
	private readonly ConcurrentDictionary<uint, Receiver> receivers = new();

	public RadioReceiverManager(WorldStateService world) => this.world = world;

	/// <summary>
	/// Records a radio receiver and, per startsactive, enables its <see cref="RadioReceiverComponent"/>.
	/// States changed later arrive via <see cref="Toggle"/>
	/// </summary>
	public void Configure(TesObject receiver, RadioreceiverStruct radr) {
		if (receiver == null || radr == null) {
			return;
		}
		// Placement lookup and the self-exclusion in PickTransmitter use originalFormID when it is
		// set, and EntityId otherwise.
		var refForm = receiver.originalFormID != 0 ? receiver.originalFormID : receiver.EntityId;
		var (space, exterior) = PlacementOfReference(refForm);
		// A space of 0 means the ESM has no reference form for this id, so it falls back to
		// LocationId and then Appalachia; only Appalachia counts as exterior.
		if (space == 0) {
			space = receiver.LocationId != 0 ? receiver.LocationId : WorldStateService.Appalachia;
			exterior = space == WorldStateService.Appalachia; //have to fall back to something
		}
		// Reconfiguring the same object instance keeps a state set by Toggle, while a different
		// object under the same id starts from Startsactive.
		var active = receivers.TryGetValue(receiver.EntityId, out var old) && old.Object == receiver
			? old.Active
			: radr.Startsactive;
		var state = new Receiver {Object = receiver, RefForm = refForm, Space = space, Exterior = exterior, Frequency = radr.Frequency, Active = active};
		receivers[receiver.EntityId] = state;
		var soundOutputModel = world.DataService.GetWireIndexByFormID(radr.FormID, WorldSpaceSignature.SOUN);
		receiver.EnableComponent<RadioReceiverComponent>();
		receiver.UpdateComponent<RadioReceiverComponent>(item => {
			item.SoundOutputModelIndex = soundOutputModel;
			item.Frequency = radr.Frequency;
			item.Volume = radr.Volume;
		});
		Apply(state);
	}

	public bool Toggle(TesObject receiver) {
		// Fails when the id was never configured or its entry holds a different object instance.
		if (receiver == null || !receivers.TryGetValue(receiver.EntityId, out var state) || state.Object != receiver) {
			return false;
		}
		state.Active = !state.Active;
		Apply(state);
		world.QueueAll(MessageTransformer.New<SetReceiversActive>(item => {
			item.ReceiverID = receiver.EntityId;
			item.DesiredState = state.Active;
		}));
		return true;
	}

	public void TransmitterChanged(uint entityId) {
		if (receivers.IsEmpty || !IsTransmitter(entityId)) {
			return;
		}
		var transmitter = Transmitters().FirstOrDefault(t => t.RefForm == entityId);
		if (transmitter == null) {
			return;
		}
		// ToList takes a snapshot so entries can be removed inside the loop; the key here is the
		// receiver's EntityId.
		foreach (var (refForm, state) in receivers.ToList()) {
			if (state.Object.Deleted || !world.ObjectManager.Contains(refForm)) {
				receivers.TryRemove(refForm, out _);
				continue;
			}
			// Only receivers tuned to the changed transmitter are re-applied, and Apply then
			// re-picks among all live transmitters.
			if (Math.Abs(state.Frequency - transmitter.Frequency) <= FrequencyTolerance) {
				Apply(state);
			}
		}
	}

	public bool IsTransmitter(uint entityId) {
		// Built once from the cached transmitter list and never refreshed.
		transmitterRefs ??= Transmitters().Select(t => t.RefForm).ToHashSet();
		return transmitterRefs.Contains(entityId);
	}

	private void Apply(Receiver state) {
		// An inactive receiver or a frequency of 0 or below gets no transmitter, so
		// BestTransmitter becomes 0; only transmitters present in ObjectManager are candidates.
		var transmitter = state.Active && state.Frequency > 0
			? PickTransmitter(Transmitters().Where(t => world.ObjectManager.Contains(t.RefForm)), state.RefForm, state.Frequency, state.Object.Position, state.Space, state.Exterior)
			: null;
		var best = transmitter?.RefForm ?? 0;
		//client reads RadioReceiverComponent{Active, BestTransmitter} for the receiver to start its sound
		state.Object.UpdateComponent<RadioReceiverComponent>(item => {
			item.BestTransmitter = best;
			item.Active = state.Active;
		});
		state.Object.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item => {
			item.Open = state.Active;
		});
		Logging.Write(LogLevel.Debug, "Radio receiver {0} ({1}) {2} at {3} -> transmitter {4}", state.Object.EntityId.ToHex(), state.Object.EditorID, state.Active ? "on" : "off", state.Frequency, best.ToHex());
	}

	/// <summary>
	/// Returns null when nothing qualifies; ties of equal route and distance keep the candidate
	/// seen first.
	/// </summary>
	public static Transmitter? PickTransmitter(IEnumerable<Transmitter> candidates, uint receiverRef, float frequency, Vector3 position, uint space, bool receiverExterior) {
		Transmitter? best = null;
		var bestRoute = int.MaxValue;
		var bestDistance = float.MaxValue;
		foreach (var tower in candidates) {
			if (tower.RefForm == receiverRef || Math.Abs(tower.Frequency - frequency) > FrequencyTolerance) {
				continue;
			}
			var sameSpace = tower.Space == space;
			var distance = sameSpace ? Vector3.Distance(tower.Position, position) : float.MaxValue;
			// An out-of-range tower is dropped only when the receiver is exterior or the tower is
			// interior, so an interior receiver still keeps a far exterior tower; a
			// MaxWeakDistance of 0 sets no range limit within the same space.
			if (!tower.IgnoresDistance && (!sameSpace || (tower.MaxWeakDistance > 0 && distance > tower.MaxWeakDistance)) && (receiverExterior || !tower.Exterior)) {
				continue;
			}
			// Route ranks 0 for same space direct, 1 for same space relay, 2 for other space
			// direct and 3 for other space relay, and a lower route always wins over distance.
			var route = (sameSpace ? 0 : 2) + (tower.IsRelay ? 1 : 0);
			if (route < bestRoute || route == bestRoute && distance < bestDistance) {
				best = tower;
				bestRoute = route;
				bestDistance = distance;
			}
		}
		return best;
	}

	public IReadOnlyList<Transmitter> Transmitters() {
		if (transmitters != null) {
			return transmitters;
		}
		var list = new List<Transmitter>();
		// A null ESM gives an empty list that is still cached, and references without Radio data
		// are skipped.
		foreach (var refForm in world.ESM?.GetRawRadioTransmitterIds() ?? []) {
			var reference = world.DataService.Get<REFR>(refForm);
			if (reference?.Radio is not {} radio) {
				continue;
			}
			var (space, exterior) = PlacementOfReference(refForm);
			// A transmitter counts as a relay when its base ACTI has receiver data.
			list.Add(new Transmitter {
				RefForm = refForm, Frequency = radio.Frequency, MaxWeakDistance = radio.Maxweakdistance, Flags = radio.Flags, Position = reference.Position.ToVector3(), Space = space, Exterior = exterior,
				IsRelay = world.DataService.Get<ACTI>(reference.Reference)?.Radioreceiver != null
			});
		}
		Logging.Write(LogLevel.Info, "Radio receivers: indexed {0} placed transmitters", list.Count);
		return transmitters = list;
	}

	private (uint Space, bool Exterior) PlacementOfReference(uint refForm) {
		if (world.ESM?.GetRawForm(refForm) is not {} form || !form.IsReference) {
			return (0, false);
		}
		return PlacementOf(form.SourceNode);
	}

	public static (uint Space, bool Exterior) PlacementOf(EsmNode node) {
		// The first ancestor group of type 1 supplies its label as an exterior space; without one,
		// the node's ParentObjectFormId is used as an interior space.
		for (var parent = node.Parent; parent != null; parent = parent.Parent) {
			if (parent.IsGroup && parent.GroupType == 0x1 /*worldChildren*/) {
				return (parent.GroupLabel, true);
			}
		}
		return (node.ParentObjectFormId, false);
	}

	/// <summary>
	/// Mutable per-receiver state, and Toggle changes Active in place.
	/// </summary>
	private sealed class Receiver {
		public TesObject Object;
		public uint RefForm;
		public uint Space;
		public bool Exterior;
		public float Frequency;
		public bool Active;
	}

	public sealed class Transmitter {
		public uint RefForm;
		public float Frequency;
		public float MaxWeakDistance;
		public uint Flags;
		public Vector3 Position;
		public uint Space;
		public bool Exterior;
		public bool IsRelay;

		/// <summary>
		/// Set when bit 0x1 of Flags is on, which lets PickTransmitter accept the tower at any
		/// distance or space.
		/// </summary>
		public bool IgnoresDistance => (Flags & XrdoIgnoresDistance) != 0;
	}
}
