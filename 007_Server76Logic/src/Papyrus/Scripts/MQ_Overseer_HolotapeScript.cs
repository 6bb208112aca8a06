/*
 * When a holotape is played, reads its "RecipeToTeach" and "CacheContainer" properties, logs both,
 * and teaches the recipe to the active actor. The cache value is only logged. TeachRecipe is
 * public and static, so other code can use it. It maps the recipe's form ID to a client index,
 * records that index on the actor once, and queues a learned-recipe sync message with a
 * notification.
 */
using Server76.Common;
using static Server76.Common.Extensions;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using static Server76.Logic.World.Managers.StoryManager;
using Newtonsoft.Json;

namespace Server76.Logic.Papyrus.Scripts
{
    // Creatures/MQ_Overseer_HolotapeScript.pex, 17
    public class MQ_Overseer_HolotapeScript : ScriptBase
    {
        public override void Init() { }

        public override void OnHolotapePlay(AccountSession session, TesObject noteHost)
        {
            var actor = session?.ActiveActor;
            if (actor == null)
            {
                return;
            }

            var recipeFormId = GetObjectProperty("RecipeToTeach");
            var cacheFormId = GetObjectProperty("CacheContainer");
            Logging.Write(
                LogLevel.Always,
                "MQ_Overseer_Holotape {0}: recipe {1}, cache {2} for {3}",
                [
                    noteHost != null ? TypeHelpers.ToHex(noteHost.ReferenceFormID) : null,
                    TypeHelpers.ToHex(recipeFormId),
                    TypeHelpers.ToHex(cacheFormId),
                    TypeHelpers.ToHex(actor.EntityId)
                ]);

            // A zero recipe form ID means nothing is taught.
            if (recipeFormId != 0)
            {
                TeachRecipe(worldStateService, session, recipeFormId);
            }
        }

        /// <summary>
        /// Does nothing when the world, actor or form ID is missing, or when the data service gives
        /// no client index (0). The sync message is queued on every successful call, even if the
        /// recipe was already known.
        /// </summary>
        public static void TeachRecipe(WorldStateService world, AccountSession? session, uint cobjFormId)
        {
            var actor = session?.ActiveActor;

            if (world == null || actor == null || cobjFormId == 0) return;

            var clientIndex = world.DataService.GetCOBJIndex(cobjFormId);

            if (clientIndex == 0)
            {
                Logging.Write(LogLevel.Always, "TeachRecipe: COBJ {0} has no client index, skipping", [TypeHelpers.ToHex(cobjFormId)]);
                return;
            }

            // Keeps the known list free of duplicate indexes.
            if (!actor.known_COBJ_Recipes.Contains(clientIndex))
            {
                actor.known_COBJ_Recipes.Add(clientIndex);
            }

            world.QueueService.Queue(
                session,
                MessageTransformer.New<SyncLearnedRecipesMsg>(item =>
                {
                    // The message carries the form ID, not the client index stored on the actor.
                    item.LearnedRecipeID = cobjFormId;
                    item.ShowNotification = true;
                }));
        }

        public override void Dispose() { }

        public MQ_Overseer_HolotapeScript(
            VMAD esmData,
            WorldStateService worldStateService)
            : base(esmData, worldStateService) { }
    }
}
