using System.Collections.Generic;
using System.Linq;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Structs;

namespace Server76.Logic.World;

/// <summary>
/// Server-driven in-world messagebox dialogs.
/// </summary>
public static class MessageBoxes
{
	/// <summary>
	/// Show a server-driven in-world messagebox to <paramref name="player"/> and hook
	/// its result. Returns the pending event (also stored as
	/// <see cref="Actor.uiEvents"/>; supersedes any previous dialog), or null when
	/// there is no connected client to show it on. <paramref name="onChoice"/>
	/// is invoked with the choice index.
	/// </summary>
	/// <param name="messageForm">The MESG record the messagebox is built from.</param>
	/// <param name="buttons">
	/// Button count; at least one button is always sent.
	/// </param>
	/// <param name="attachedObjects">
	/// Object reference ids attached to the dialog.
	/// </param>
	/// <param name="questFormId">
	/// Quest the messagebox belongs to; 0 for none.
	/// </param>
	/// <param name="textTags">
	/// Whether every button gets a text tag (its index).
	/// </param>
	/// <param name="substituteArg">
	/// Value sent as substitution argument for every button. 0 = no substitution entry sent.
	/// </param>
	public static ActiveUIEvents? Show(
		WorldStateService world, Actor? player, uint messageForm, int buttons,
		System.Action<Actor, int> onChoice,
		IEnumerable<uint>? attachedObjects = null,
		uint questFormId = 0, uint questInstanceId = 0,
		bool textTags = true, uint substituteArg = 0)
	{
		// Nothing is queued and any earlier pending dialog is kept when there is no session or no
		// message form.
		if (world is null || player?.Session is null || messageForm == 0)
			return null;

		// Zero or negative counts become 1. For example, -3 sends one button.
		buttons = System.Math.Max(1, buttons);
		world.QueueService.Queue(player.Session,
			MessageTransformer.New<RequestDisplayMessageBoxOnClient>(m => {
				m.QuestFormID = questFormId;
				m.QuestInstanceID = questInstanceId;
				m.MessageFormID = messageForm;
				// Button ids are 0..buttons-1. For example, 3 buttons send 0, 1, 2 with count 3.
				m.MessageBoxButtons = System.Linq.Enumerable.Range(0, buttons)
					.Select(i => (byte)i).ToList();
				m.MessageBoxCount = (byte)buttons;
				// With textTags off, both the tag list and the tag count are empty and zero.
				var tags = textTags ? System.Linq.Enumerable.Range(0, buttons)
					.Select(i => (uint)i).ToList() : new List<uint>();
				m.TextTags = tags;
				m.TextTagCount = (byte)tags.Count;
				// Optional real MESG $substitution
				m.ReplacementFormCount = 0;
				m.ReplacementFormIDArgs = new System.Collections.Generic.List<uint>();
				// The same argument is repeated once per button. For example, 3 buttons send it
				// three times.
				var subs = substituteArg != 0
					? Enumerable.Repeat(substituteArg, buttons).ToList()
					: new List<uint>();
				m.SubstituteArgs = subs;
				m.SubstituteCount = (byte)subs.Count;
			}));

		var tracker = new ActiveUIEvents {
			MessageIndex = world.DataService.GetMESGIndex(messageForm),
			AttachedObjects = attachedObjects?.ToList() ?? new List<uint>(),
			Choices = new List<UIChoices>(),
			OnChoice = onChoice,
		};
		// Stored after queuing and replaces any previous dialog, so only the latest dialog's
		// choice reaches onChoice.
		player.uiEvents = tracker;
		return tracker;
	}
}
