/*
 * Advances the world by one server tick and sends script calls to clients. Tick refuses to run
 * during shutdown, when not running, or while a previous tick is still in progress. It then
 * advances the in-game hour and runs each world subsystem in a fixed order, timing most phases and
 * publishing the current phase name on ServiceHost. ExecuteClientScript turns a space-separated
 * parameter string into typed values and queues a script call message to the actor's session.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Managers.Weather;
using System.Diagnostics;

namespace Server76.Logic.Services.ServiceClasses;

public partial class WorldStateService : ServiceBase
{
    public override void Tick(float deltaTime)
    {
        // ServerInTick stops a tick from starting while another is still running; it is set just
        // below and cleared in the finally block.
        if (Disposing || ServerInTick || ActorManager == null || !IsRunning)
            return;

        ServerInTick = true;

        List<AccountSession> sesin = ActorManager.GetPeers().Select(item => item).ToList();
        // Stores the phase name and its start timestamp on ServiceHost, and returns that timestamp
        // so Ms can measure the phase.
        long BeginPhase(string name)
        {
            ServiceHost.CurrentTickService = "WorldStateService:" + name;
            return ServiceHost.CurrentTickServiceStartedTicks = Stopwatch.GetTimestamp();
        }
        // Converts Stopwatch ticks to milliseconds. For example, with Frequency 10,000,000, a
        // difference of 25,000 ticks gives 2.5 ms.
        double Ms(long from) => (Stopwatch.GetTimestamp() - from) * 1000.0 / Stopwatch.Frequency;

        try
        {
            // The hour advances by a tenth of deltaTime, so a full day takes 240 units of
            // deltaTime. On reaching 24 the hour resets to 0 and drops the overshoot, so 23.95 +
            // 0.1 = 24.05 becomes 0.
            Hour += (float)deltaTime / 10f;
            if (Hour >= 24)
                Hour = 0;

            // --- worldtick breakdown (always overwrite so the
            // last value is always current, loaded or idle) ---
            long _p0;

            _p0 = BeginPhase("EventService");
            ChallengeManager.Tick();
            EventService.Tick(deltaTime);
            SurvivalLeaderboard.Tick(deltaTime);
            var evMs = Ms(_p0);

            _p0 = BeginPhase("Mods");
            Mods.Tick(deltaTime);
            var modsMs = Ms(_p0);

            _p0 = BeginPhase("Weather");
            WeatherManager.Tick(deltaTime);
            var weatherMs = Ms(_p0);

            _p0 = BeginPhase("ObjectManager");
            ObjectManager.Tick(deltaTime);
            var objMs = Ms(_p0);

            _p0 = BeginPhase("Ambush");
            AmbushManager.Tick(deltaTime);

            _p0 = BeginPhase("ActorIndexRebuild");
            // The index is rebuilt each tick from the current actor list, before the actors
            // themselves tick.
            ActorIndex.Rebuild(ActorManager.GetActors());
            var idxMs = Ms(_p0);

            _p0 = BeginPhase("Actors");
            foreach (var actor in ActorManager.GetActors())
                actor?.Tick(deltaTime);
            var actorsMs = Ms(_p0);

            _p0 = BeginPhase("WorldSim");
            // Pump takes whole milliseconds, and the cast truncates. For example, a deltaTime of
            // 0.0167 becomes 16.
            WorldSim.Pump((long)(deltaTime * 1000f), true);
            var simMs = Ms(_p0);

            _p0 = BeginPhase("Effects");
            EffectsManager.Tick(deltaTime);
            var effMs = Ms(_p0);

            _p0 = BeginPhase("Team");
            TeamManager.Tick(deltaTime);
            PlayerSession.Tick(deltaTime);
            var teamMs = Ms(_p0);

            _p0 = BeginPhase("Quest");
            QuestManager.Tick(deltaTime);
            var questMs = Ms(_p0);

            _p0 = BeginPhase("EventQuest");
            EventQuestManager.Tick(deltaTime);
            var eventQuestMs = Ms(_p0);

            _p0 = BeginPhase("QuickPlay");
            QuickPlayManager.Tick(deltaTime);
            var quickPlayMs = Ms(_p0);

            _p0 = BeginPhase("CellManager");
            CellManager.Tick(deltaTime);
            var cellMs = Ms(_p0);

            _p0 = BeginPhase("PlayerCell");
            PlayerCellManager.Tick(deltaTime);
            var playerCellMs = Ms(_p0);

            ResourceProducers.Tick(deltaTime);

            _p0 = BeginPhase("Inventories");
            Inventories.Tick();
            // Pending inventory changes are saved on every tick, right after Inventories.Tick.
            Inventories.SavePendingInventoryChanges();
            var invMs = Ms(_p0);

            // babMs stays 0 outside a Babylon world or when there is no match, so the total below
            // still adds up.
            var babMs = 0d;
            if (WorldType == WorldTypes.Babylon && BabylonManager.Match != null)
            {
                _p0 = BeginPhase("Babylon");
                BabylonManager.Tick(deltaTime);
                babMs = Ms(_p0);
            }

            // The total is the sum of the measured phases, not the wall time of the whole tick.
            var totalMs = evMs + modsMs + weatherMs + objMs + idxMs + actorsMs + effMs + teamMs + questMs + eventQuestMs + quickPlayMs + cellMs + playerCellMs + invMs + simMs + babMs;
            // Mods, team, quick play, player cell and Babylon times count toward the total but are
            // not listed in this string.
            LastTickPhases = $"obj {objMs:0} sim {simMs:0} event {evMs:0} actors {actorsMs:0} cell {cellMs:0} idx {idxMs:0} eff {effMs:0} quest {questMs:0} eventQ {eventQuestMs:0} weather {weatherMs:0} inv {invMs:0}";
            // A breakdown is logged only for ticks whose summed phase time exceeds 250 ms.
            if (totalMs > 250)
                Logging.Write(Server76.Logic.Common.LogLevel.Info, "WorldTick {0:0}ms | {1}", totalMs, LastTickPhases);
        }
        catch (Exception ex)
        {
            Logging.Write(Logic.Common.LogLevel.Error, "Error during worldstate tick - error: {0}", ex);
        }
        finally
        {
            ServerInTick = false;
        }
    }

    public void ExecuteClientScript(Actor actor, string scriptName, string functionName, string parameters)
    {
        Logging.Write(Server76.Logic.Common.LogLevel.Info, "Execute Script on client {0}, script {1}, func {2}, params {3}", actor.EntityId.ToHex(), scriptName, functionName, parameters);
        var rMsgParams = new List<Tuple<byte, object>>();
        // Quotes are removed, then the text is split on single spaces. For example, "e:42 1:7
        // 2:hi" yields the tokens e:42, 1:7 and 2:hi.
        var idx = parameters.Replace("\"", "").Split(' ');
        uint entityId = actor.EntityId;
        foreach (var param in idx)
        {
            // An "e:" token, in any case, replaces the target entity id with a decimal uint. If
            // several appear, the last one wins.
            if (param.ToLower().StartsWith("e:"))
            {
                entityId = uint.Parse(param[2..]);
                Logging.Write(Server76.Logic.Common.LogLevel.Debug, "ExecuteClientScript: Entity tag found - set to {0}", entityId);
            }
            else
            {
                // Tokens without a colon are ignored.
                if (!param.Contains(':'))
                    continue;

                // Only the text between the first and second colon becomes the value.
                var idx2 = param.Split(':');
                // The type code must parse as a byte, or a FormatException ends the call before
                // anything is queued. Codes 0 to 5 map to byte, int, string and uint values; any
                // other code is dropped.
                var paramType = byte.Parse(idx2[0]);

                Logging.Write(Server76.Logic.Common.LogLevel.Debug, "ExecuteClientScript: Adding param type {0} with value {1}", idx2[0], idx2[1]);
                switch (paramType)
                {
                    case 0:
                        rMsgParams.Add(new Tuple<byte, object>(paramType, byte.Parse(idx2[1])));
                        break;
                    case 1:
                        rMsgParams.Add(new Tuple<byte, object>(paramType, int.Parse(idx2[1])));
                        break;
                    case 2:
                        rMsgParams.Add(new Tuple<byte, object>(paramType, idx2[1]));
                        break;
                    case 3:
                        rMsgParams.Add(new Tuple<byte, object>(paramType, uint.Parse(idx2[1])));
                        break;
                    case 4:
                        rMsgParams.Add(new Tuple<byte, object>(paramType, uint.Parse(idx2[1])));
                        break;
                    case 5:
                        rMsgParams.Add(new Tuple<byte, object>(paramType, uint.Parse(idx2[1])));
                        break;
                }
            }
        }

        // The target entity defaults to the actor's own id unless an "e:" token replaced it.
        QueueService.Queue(actor.Session, MessageTransformer.New<ScriptRMIMsgToClient>(item =>
        {
            item.ScriptRMIMsg = new()
            {
                m_scriptName = scriptName,
                m_functionName = functionName,
                m_entityId = entityId,
                paramValues = rMsgParams
            };
        }));
    }
}
