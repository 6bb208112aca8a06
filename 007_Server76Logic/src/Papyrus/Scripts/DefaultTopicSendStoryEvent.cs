using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Common;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// DefaultTopicSendStoryEvent fires a Story Manager event for a dialogue
/// topic. The Run overloads and the static <see cref="Fire"/> entry look up
/// the keyword property of each attached story-event script and invoke the
/// Story Manager for the given actor.
/// </summary>
public class DefaultTopicSendStoryEvent : ScriptBase
{
    /// <summary>
    /// Both this name and "KeywordToSend" are accepted as the keyword property, matched
    /// case-insensitively.
    /// </summary>
    private const string EventKeywordProperty = "EventKeyword";
    /// <summary>
    /// Matched by case-insensitive substring, so any script name containing one of these entries
    /// counts as a story-event script.
    /// </summary>
    private static readonly string[] StoryEventScriptNames =
    {
        "DefaultTopicSendStoryEvent",
        "TopicInfoSendStoryEventAndSay",
        "DenizenSendStoryEvent",
    };

    public DefaultTopicSendStoryEvent(VMAD esmData, WorldStateService worldStateService)
        : base(esmData, worldStateService) { }

    public override void Init() { }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        // The session's ActiveActor is passed as the Story Manager event's actor.
        Fire(worldStateService, ESMData, session?.ActiveActor);
    }

    public override void Run(TesObject tesObject)
    {
        // Firing without an actor. Caller is null.
        Fire(worldStateService, ESMData, null);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        Fire(worldStateService, ESMData, actor);
    }

    /// <summary>
    /// Invoke the Story Manager for any attached story-event script's
    /// EventKeyword. Returns true if at least one event was fired.
    /// </summary>
    public static bool Fire(WorldStateService world, VMAD vmad, Actor actor)
    {
        // With no actor nothing fires, so the actor-less Run overload always returns false here.
        if (world?.StoryManager == null || actor == null || vmad?.Scripts == null)
            return false;

        bool fired = false;
        foreach (var script in vmad.Scripts)
        {
            if (script.Scriptname == null)
                continue;

            if (!StoryEventScriptNames.Any(n => script.Scriptname.Contains(n, StringComparison.OrdinalIgnoreCase)))
                continue;

            // Every matching property fires its own event: a script with both EventKeyword and
            // KeywordToSend fires twice.
            foreach (var prop in script.Properties ?? new List<VMAD.VmadPropertyStruct>())
            {
                if (!string.Equals(prop.Propertyname, EventKeywordProperty, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(prop.Propertyname, "KeywordToSend", StringComparison.OrdinalIgnoreCase))
                    continue;

                var formId = prop.Data?.ObjectData?.FormID;
                // A missing or zero form id means the keyword is unset; that property is skipped,
                // not the whole script.
                if (formId == null || formId == 0)
                    continue;

                Logging.Write(LogLevel.Trace,
                    "Topic story event: keyword {0} from {1} for actor {2}",
                    TypeHelpers.ToHex(formId.Value),
                    script.Scriptname,
                    TypeHelpers.ToHex(actor.EntityId));

                world.StoryManager.InvokeScriptEvent(BuildEventData(script, actor, formId.Value), 0u);
                fired = true;
            }
        }

        return fired;
    }

    internal static StoryManagerEventData BuildEventData(VMAD.ScriptStruct script, Actor actor, uint keyword)
    {
        // Takes the first property with this name, case-insensitively; a missing property or
        // missing Int32 data yields 0.
        int Value(string name)
        {
            return script.Properties?
                    .FirstOrDefault(property => string.Equals(property.Propertyname, name, StringComparison.OrdinalIgnoreCase))?
                    .Data?.Int32Data
                ?? 0;
        }

        return new StoryManagerEventData
        {
            actor = actor,
            keywordID = keyword,
            Value1 = Value("aiValue1"),
            Value2 = Value("aiValue2"),
        };
    }

    public override void Dispose() { }
}
