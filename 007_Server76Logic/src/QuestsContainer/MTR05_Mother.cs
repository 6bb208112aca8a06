/*
 * Keeps the player's items and keywords in step with how far this quest's stages have gone, and
 * moves the stage chain forward. Resuming the story gives back the HR password between stages 20
 * and 50 and the resume while it is still owed, then resyncs the keywords. Each stage change
 * resyncs the keywords first and then handles that stage. Stage 4 leads to 5, stage 60 hands out
 * the resume, and stages 150 and 300 to 310 queue scenes, setting the next stage directly when a
 * scene can't be queued. Two event handlers let an exam pass screen set stage 70 and reading the
 * filing note set stage 53.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    public sealed class MTR05_Mother : MTRQuestBase
    {
        private const string PlayerIsExecKeyword      = "0x00526866";
        private const string PlayerAcquiredBeaconKeyword = "0x0052684E";
        private const uint SeniorExecId               = 2899630;

        private const string PlayerAcquiredResumeKeyword = "0x00331C96";
        private const string PlayerPassedExamKeyword  = "0x000688C0";

        private const string PlayerHasCredentialsKeyword = "0x000684EF";

        /// <summary>
        /// Set only by reading the filing note after stage 50 and before the current stage reaches
        /// 60.
        /// </summary>
        private const ushort FilingStatusNoteReadStage = 53;

        private const ushort PlayerAcquiredResumeStage = 60;
        private const ushort PlayerCompletedExamStage = 70;
        private const ushort ResumeDepositedStage = 90;
        private const ushort CredentialsStage = 100;

        private const uint FilingStatusNote = 3349687;

        // Fallback when the bound resume form cannot be resolved.
        private const uint PennyResume = 0x00068509;

        protected override FormIndexLists.Quests MTRQuestIndex => FormIndexLists.Quests.MTR05_Mother;

        internal override void OnStoryResumed()
        {
            // Between stages 20 and 50 the player needs the HR password again.
            if (Story.HasStage(20) && !Story.HasStage(50))
            {
                GiveItem(Story.BoundForm("MTR05_HRPassword"), 1);
            }

            // And the resume while it is still owed, so a reconnect does not
            // strand the player without it.
            if (HoldsResumeStage())
                GrantResume();

            GrantHeadquartersAccess();
        }

        /// <summary>
        /// True only in the window from stage 60 up to either deposit stage. For example, with 60
        /// and 70 set it is true, and once 90 or 100 is set it turns false.
        /// </summary>
        private bool HoldsResumeStage()
            => Story.HasStage(PlayerAcquiredResumeStage)
               && !Story.HasStage(ResumeDepositedStage)
               && !Story.HasStage(CredentialsStage);

        private void GrantResume()
        {
            uint resume = Story.BoundForm("MTR05_Resume01");
            // Zero means the bound form did not resolve, so the fixed resume form is used instead.
            if (resume == 0) resume = PennyResume;
            GiveItem(resume, 1);

            // The alias gets the same form that was given, so the alias and the item always match.
            FillInventoryAlias("PennyResume", resume);
        }

        // Keywords go on the player, which is where conditions read them.
        private void GrantHeadquartersAccess()
        {
            Actor owner = Story.OwnerActor;
            if (owner == null) return;

            // This is the only keyword that is taken back here, once the resume has been deposited
            // or credentials are granted. The other keywords are only ever added.
            if (HoldsResumeStage())
                owner.KeywordCollection.Add(PlayerAcquiredResumeKeyword);
            else
                owner.KeywordCollection.Remove(PlayerAcquiredResumeKeyword);

            if (Story.HasStage(PlayerCompletedExamStage))
                owner.KeywordCollection.Add(PlayerPassedExamKeyword);

            if (Story.HasStage(CredentialsStage))
                owner.KeywordCollection.Add(PlayerHasCredentialsKeyword);

            // Because this method runs on every resume and every stage change, the item grant is
            // reached again on each call after stage 150.
            if (Story.HasStage(150))
            {
                owner.KeywordCollection.Add(PlayerIsExecKeyword);
                GiveItem(SeniorExecId, 1);
            }

            if (Story.HasStage(250))
                owner.KeywordCollection.Add(PlayerAcquiredBeaconKeyword);
        }

        internal override bool HandleStoryExamPassed(Actor actor, uint terminalRefId,
                                                     uint passScreenBaseId)
        {
            // A missing script or property yields 0, and 0 is rejected so that no screen can match
            // it.
            uint pass = RowFormOf("MTR05QuestScript", "MTR05_ExamPassSubterminal");
            if (pass == 0 || passScreenBaseId != pass)
                return false;

            // Already past the exam: handled, but nothing to move back to.
            if (Story.HasStage(CredentialsStage) || Story.HasStage(ResumeDepositedStage))
                return true;

            // This path is reached only for the matching pass screen while neither stage 90 nor
            // stage 100 is set.
            SetStage(PlayerCompletedExamStage);
            return true;
        }

        internal override bool HandleStoryBookRead(Actor actor, uint itemRefId,
                                                   uint itemBaseFormId)
        {
            if (itemBaseFormId != FilingStatusNote) return false;
            if (!Story.HasStage(50)) return false;
            // This rejects notes read too late. For example, at current stage 70 the check 70 >=
            // 60 returns false and stage 53 is not set.
            if (Story.CurrentStage >= PlayerAcquiredResumeStage) return false;
            return SetStage(FilingStatusNoteReadStage);
        }

        /// <summary>
        /// Any null along the property chain falls through to 0, which callers treat as "not
        /// found".
        /// </summary>
        private uint RowFormOf(string scriptName, string propertyName)
            => Property(ScriptContaining(scriptName), propertyName)?.Data?.ObjectData?.FormID ?? 0u;

        internal override void OnStoryStage(ushort stage)
        {
            // Runs before the switch so that the keywords already reflect the new stage when
            // scenes or further stages follow.
            GrantHeadquartersAccess();

            switch (stage)
            {
                case 4:
                    SetStage(5);
                    break;

                case PlayerAcquiredResumeStage:
                    GrantResume();
                    break;

                case 150:
                    // If the scene can't be queued, stage 200 is set directly so the chain does
                    // not stall at 150.
                    if (!Story.TryQueueSimpleScene("0150", Story.AliasNamed("HiringSystem"), 200))
                        SetStage(200);
                    break;

                case 250:
                    // No fallback stage is given here, so a failed queue leaves the quest at 250.
                    Story.TryQueueSimpleScene("0250", Story.AliasNamed("MotherlodeSystemObj"));
                    break;

                case 300:
                    if (!Story.TryQueueSimpleScene("0300", Story.AliasNamed("MotherlodeSystemObj"), 305))
                        SetStage(305);
                    break;

                case 305:
                    SetStage(306);
                    break;

                default:
                    // For example, stage 306 queues scene "0306" or falls back to 308, and 308
                    // always moves on to 310. Stage 307 queues "0307" or falls back straight to
                    // 310.
                    if (stage == 306 && !Story.TryQueueSimpleScene("0306", Story.AliasNamed("MotherlodeSystemObj"), 308))
                        SetStage(308);
                    else if (stage == 307 && !Story.TryQueueSimpleScene("0307", Story.AliasNamed("MotherlodeSystemObj"), 310))
                        SetStage(310);
                    else if (stage == 308)
                        SetStage(310);
                    break;
            }
        }
    }
}
