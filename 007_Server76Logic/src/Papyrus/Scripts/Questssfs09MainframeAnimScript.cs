/*
 * Drives client-side animation and effect states of the SFS09 quest objects by sending script
 * remote-call messages to clients. Each of the four script classes holds its client script name
 * and static helpers that turn a flag, state string or rank into a state or function name, while
 * its ScriptBase overrides do nothing. Every helper routes through SFS09Client, which builds one
 * ScriptRMIMsgToClient and queues it either for a single session or for everyone.
 */
using System;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class Questssfs09MainframeAnimScript : ScriptBase
    {
        public const string ScriptName = "Quests:SFS09:MainframeAnimScript";
        /// <summary>
        /// True sends state "On" and false sends "off". A non-null session limits delivery to that
        /// client, and null broadcasts to all.
        /// </summary>
        public static void Show(WorldStateService world, uint mainframe, bool on, AccountSession only = null)
            => SFS09Client.GoToState(world, mainframe, ScriptName, on ? "On" : "off", only);
        public override void Init() { }
        public override void Run(AccountSession session, TesObject tesObject) { }
        public override void Run(TesObject tesObject) { }
        public override void Run(Actor actor, TesObject tesObject) { }
        public override void Dispose() { }
        public Questssfs09MainframeAnimScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }

    public class Questssfs09RadstagsClientScript : ScriptBase
    {
        public const string ScriptName = "Quests:SFS09:RadstagsClientScript";
        /// <summary>
        /// Unlike Show, this invokes a client function with no parameters instead of changing
        /// state. True calls PlayOrangeEffectClient and false calls StopOrangeEffectClient.
        /// </summary>
        public static void Glow(WorldStateService world, uint radstag, bool on, AccountSession only = null)
            => SFS09Client.Call(world, radstag, ScriptName, on ? "PlayOrangeEffectClient" : "StopOrangeEffectClient", only);
        public override void Init() { }
        public override void Run(AccountSession session, TesObject tesObject) { }
        public override void Run(TesObject tesObject) { }
        public override void Run(Actor actor, TesObject tesObject) { }
        public override void Dispose() { }
        public Questssfs09RadstagsClientScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }

    public class Questssfs09SludgeAnimScript : ScriptBase
    {
        public const string ScriptName = "Quests:SFS09:SludgeAnimScript";
        /// <summary>
        /// These are the offered pile states, but Show forwards any string unchanged, so callers
        /// are not held to these three values.
        /// </summary>
        public const string Available = "available", Gathered = "gathered", Unavailable = "Unavailable";
        public static void Show(WorldStateService world, uint pile, string state, AccountSession only = null)
            => SFS09Client.GoToState(world, pile, ScriptName, state, only);
        public override void Init() { }
        public override void Run(AccountSession session, TesObject tesObject) { }
        public override void Run(TesObject tesObject) { }
        public override void Run(Actor actor, TesObject tesObject) { }
        public override void Dispose() { }
        public Questssfs09SludgeAnimScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }

    public class Questssfs09TroughAnimationScript : ScriptBase
    {
        public const string ScriptName = "Quests:SFS09:TroughAnimationScript";
        /// <summary>
        /// Clamps the rank into four states. Zero or negative gives "Reset", 1 gives "Stage2", 2
        /// gives "stage3", and anything from 3 upward gives "Stage4". For example, rank -1 yields
        /// "Reset" and rank 5 yields "Stage4".
        /// </summary>
        public static string StateForRank(int rank) =>
            rank switch
            {
                <= 0 => "Reset",
                1 => "Stage2",
                2 => "stage3",
                _ => "Stage4"
            };
        public static void ShowRank(WorldStateService world, uint trough, int rank, AccountSession only = null)
            => SFS09Client.GoToState(world, trough, ScriptName, StateForRank(rank), only);
        /// <summary>
        /// Spray takes no session parameter, so it always goes to all clients.
        /// </summary>
        public static void Spray(WorldStateService world, uint trough)
            => SFS09Client.Call(world, trough, ScriptName, "Spray");
        public override void Init() { }
        public override void Run(AccountSession session, TesObject tesObject) { }
        public override void Run(TesObject tesObject) { }
        public override void Run(Actor actor, TesObject tesObject) { }
        public override void Dispose() { }
        public Questssfs09TroughAnimationScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }

    internal static class SFS09Client
    {
        /// <summary>
        /// Sends the function name "GoToState" with exactly one parameter, the state string, tagged
        /// with byte 2.
        /// </summary>
        public static void GoToState(WorldStateService world, uint entity, string script, string state, AccountSession only = null)
            => Send(world, entity, script, "GoToState", only, new Tuple<byte, object>[] { new Tuple<byte, object>(2, state) });
        /// <summary>
        /// Sends the named function with an empty parameter array, so the client receives a call
        /// without arguments.
        /// </summary>
        public static void Call(WorldStateService world, uint entity, string script, string function, AccountSession only = null)
            => Send(world, entity, script, function, only, Array.Empty<Tuple<byte, object>>());
        private static void Send(WorldStateService world, uint entity, string script, string function, AccountSession only, params Tuple<byte, object>[] args)
        {
            // A null world or an entity id of zero drops the message silently, with no exception
            // and nothing queued.
            if (world == null || entity == 0) return;
            Data.Snapshots.Messages.ScriptRMIMsgToClient message = Data.Snapshots.MessageTransformer.New<Data.Snapshots.Messages.ScriptRMIMsgToClient>(item =>
                item.ScriptRMIMsg = new Data.Snapshots.Messages.ScriptRMIMsg
                { m_entityId = entity, m_functionName = function, m_scriptName = script, paramValues = new(args) });
            // A given session gets the message on its own queue only. Otherwise QueueAll hands it
            // to every client.
            if (only != null) world.QueueService.Queue(only, message); else world.QueueAll(message);
        }
    }
}
