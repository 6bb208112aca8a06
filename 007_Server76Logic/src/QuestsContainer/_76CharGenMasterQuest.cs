/*
 * Character-creation quest that builds a list of chargen rooms at Init and, when an actor joins,
 * reserves one of those rooms and moves the actor into it. A reservation adds an actor/cell/pipboy
 * entry to the shared QuestService.chargenSlots list under a lock. It picks the first room whose
 * cell and pipboy pair has no entry, and reuses the first room when every room is taken. The
 * reserved room's chair position and rotation become the actor's initial location, and a script
 * event is then raised for the actor. Tick, objectives and stages add nothing beyond the base.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using Server76.Logic.Common;
using System;
using System.Numerics;
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.World.Classes;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    public class _76CharGenMasterQuest : QuestBase
    {
        /// <summary>
        /// Empty until Init runs, and the fallback in CharGenCellReservation calls First, which
        /// needs at least one room in the list.
        /// </summary>
        private List<ChargenPipboy> chargenPipboys = new List<ChargenPipboy>();

        public override void Init(StoryManagerEventData eventData)
        {
            Logging.Write(LogLevel.DEBUG, "Server creating instance of QUST_002AF20C - 76ChargenMasterQuest");
            QuestIndex = FormIndexLists.Quests.QUST_002AF20C;


            base.Init(eventData);
            // List order follows ChargenCells.Rooms, and that order decides which free room a
            // reservation picks first.
            chargenPipboys = ChargenCells.Rooms.Select(room => new ChargenPipboy
            {
                CellID = room.CellId,
                PipboyID = room.PipboyId,
                ChairID = room.ChairId,
                ChairPosition = room.ChairPosition,
                ChairRotation = room.ChairRotation,
                CollisionMarkerID = room.CollisionMarkerId,
                DoorID = room.DoorId,
                XMarkerID = room.XMarkerId
            }).ToList();


          
        }

        public override void Tick(float deltaTime)
        {
            base.Tick(deltaTime);
        }

        public override void ActorJoinQuest(AccountSession session)
        {
            Actor actor = session.ActiveActor;

             actor.GetQuestInstance(QuestIndex);
            Logging.Write(LogLevel.DEBUG, "Actor {0} has joined QUST_002AF20C - 76ChargenMasterQuest", TypeHelpers.ToHex(session.ActiveActor.EntityId));
            // The reservation must come first, because the following lines read the reserved
            // room's cell, chair position and chair rotation.
            session.ActiveActor.charGenlocationData = CharGenCellReservation(session.ActiveActor);
            session.ActiveActor.InitialLocationId = session.ActiveActor.charGenlocationData.CellID;
            session.ActiveActor.InitialPosition = session.ActiveActor.charGenlocationData.ChairPosition;
            // Converts degrees to radians and keeps only the Z component; for example, a Z of 90
            // gives about 1.5708, which SetPosition uses as the rotation about Z.
            session.ActiveActor.InitialRotation = (session.ActiveActor.charGenlocationData.ChairRotation * (MathF.PI / 180)).Z;
            session.ActiveActor.SetPosition(session.ActiveActor.InitialPosition, new Vector3(0, 0, session.ActiveActor.InitialRotation), session.ActiveActor.InitialLocationId, true, false, 1.0f, false, 0x00332260, MotionSequence.MovementOnCurrentCell, false);
            // Raised only after the actor has been placed, using the same value as both the
            // keyword and the event id.
            WorldState.StoryManager.InvokeScriptEvent(new StoryManagerEventData { actor = actor, keywordID = 0x002AF218 }, 0x002AF218);
            Logging.Write(LogLevel.DEBUG, "Actor {0} assigned to chargen cell {1} with pipboy {2}", TypeHelpers.ToHex(session.ActiveActor.EntityId), TypeHelpers.ToHex(session.ActiveActor.charGenlocationData.CellID), TypeHelpers.ToHex(session.ActiveActor.charGenlocationData.PipboyID));
            Logging.Write(LogLevel.DEBUG, "Postion for actor {0} set to {1} with rotation {2}", TypeHelpers.ToHex(session.ActiveActor.EntityId), session.ActiveActor.InitialPosition.ToString(), session.ActiveActor.InitialRotation.ToString());

        }

        public override void QuestObjectives(QuestObjects objects, Actor actor)
        {

        }

        public override void QuestStages(QuestObjects objects, Actor actor)
        {

        }

        public ChargenPipboy CharGenCellReservation(Actor actor)
        {
            QuestService.PruneCharGenSlots();
            // The actor is marked as in chargen before a room is chosen, whether the room comes
            // from the free search or from the fallback.
            actor.IsInCharGen = true;
            lock (QuestService.chargenSlots)
            {
                foreach (ChargenPipboy pipboy in chargenPipboys)
                {
                    // A room counts as free when no entry matches both its cell id and its pipboy
                    // id. With rooms A and B where A already has an entry, B is reserved for this
                    // actor and returned at once.
                    if (QuestService.chargenSlots.Where(item => item.cellID == pipboy.CellID && item.pipboyID == pipboy.PipboyID).ToList().Count() == 0)
                    {
                        Logging.Write(LogLevel.DEBUG, "Chargen pipboy {0} in cell {1} available", pipboy.PipboyID.ToString(), pipboy.CellID.ToString());
                        QuestService.chargenSlots.Add(new CharGenSlots { actorID = actor.EntityId, cellID = pipboy.CellID, pipboyID = pipboy.PipboyID });
                        return pipboy;
                    }
                }
            }

            // Reached only when no room was free. Another entry is added for the first room, so
            // several actors can share it and the list can hold duplicate cell/pipboy pairs.
            lock (QuestService.chargenSlots)
            {
                // No free slot: reuse the first configured chargen slot.
                ChargenPipboy fallbackPipboy = chargenPipboys.First();
                Logging.Write(LogLevel.INFO, "No chargen cells available for actor {0}; reusing pipboy {1} in cell {2}", TypeHelpers.ToHex(actor.EntityId), TypeHelpers.ToHex(fallbackPipboy.PipboyID), TypeHelpers.ToHex(fallbackPipboy.CellID));
                QuestService.chargenSlots.Add(new CharGenSlots { actorID = actor.EntityId, cellID = fallbackPipboy.CellID, pipboyID = fallbackPipboy.PipboyID });
                return fallbackPipboy;
            }
        }

        public override FormIndexLists.Quests GetQuestIndex()
        {
            return QuestIndex;
        }

        public override uint GetQuestFormID()
        {
            return QuestFormID;
        }
      

      
        /// <summary>
        /// Per-room chargen data holding the cell, pipboy, chair, marker and door ids, plus the
        /// chair position and rotation. ActorJoinQuest treats the rotation as degrees and converts
        /// it to radians.
        /// </summary>
        public class ChargenPipboy
        {
            public uint CellID { get; set; }
            public uint PipboyID { get; set; }
            public uint XMarkerID { get; set; }
            public uint ChairID { get; set; }
            public Vector3 ChairPosition { get; set; }
            public Vector3 ChairRotation { get; set; }
            public uint CollisionMarkerID { get; set; }
            public uint DoorID { get; set; }
        }
    }
}
