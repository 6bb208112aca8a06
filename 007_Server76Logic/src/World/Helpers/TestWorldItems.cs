using System.IO;
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.World.Helpers
{
    /// <summary>
    /// Puts the server's own test content into the world at load: loose items, developer doors
    /// and special actors, listed in TestWorldItems.json in the server data folder. Without the
    /// file nothing is placed.
    /// </summary>
    public class TestWorldItems
    {
        public const string FileName = "TestWorldItems.json";

        /// <summary>One reference to place: its own id, its base form and where it stands.</summary>
        public class PlacedItem
        {
            public uint FormId { get; set; }
            public uint BaseFormId { get; set; }
            public float[] Position { get; set; }
            public float[] Rotation { get; set; }
            public uint LocationId { get; set; } = WorldStateService.Appalachia;
            public float Scale { get; set; } = 1f;
        }

        /// <summary>The file's layout.</summary>
        public class Content
        {
            public List<PlacedItem> WorldItems { get; set; } = new();
            public List<PlacedItem> DevDoors { get; set; } = new();
            public List<NPCDefinition> SpecialActors { get; set; } = new();
        }

        private readonly WorldStateService worldState;
        private readonly ESMDataService dataService;
        private Content content;

        public TestWorldItems(WorldStateService worldState, ESMDataService dataService)
        {
            this.worldState = worldState;
            this.dataService = dataService;
        }

        /// <summary>The file's content, read once; an absent or unreadable file reads as empty.</summary>
        public Content Load()
        {
            if (content != null)
                return content;

            string path = Path.Combine(Settings.Instance.ServerDataPath ?? string.Empty, FileName);
            content = new Content();
            if (!File.Exists(path))
            {
                Logging.Write(LogLevel.Info, "No {0}, no test world items placed", path);
                return content;
            }

            try
            {
                content = Json.Deserialize<Content>(File.ReadAllText(path)) ?? new Content();
            }
            catch (Exception ex)
            {
                Logging.Write(LogLevel.Error, "Cannot read {0}: {1}", path, ex.Message);
            }
            return content;
        }

        public void LoadWorldItems()
        {
            foreach (var item in Load().WorldItems)
                Place(item, WorldSpaceSignature.REFR_ACTI);
        }

        /// <summary>
        /// Developer doors are placed as doors, so activating one follows the teleport of its
        /// reference record.
        /// </summary>
        public void SpawnDevDoors()
        {
            foreach (var door in Load().DevDoors)
                Place(door, WorldSpaceSignature.REFR_DOOR);
        }

        public void SpawnSpecialActors()
        {
            foreach (var definition in Load().SpecialActors)
            {
                var actor = worldState.NPCDataHelper.BuildNPC(definition);
                if (actor == null)
                    Logging.Write(LogLevel.Warning, "Special actor {0} ({1}) was not built", definition.achrID.ToHex(), definition.EditorID);
            }
        }

        private TesObject Place(PlacedItem item, WorldSpaceSignature formType)
        {
            // A base form left out is taken from the reference's own record.
            uint baseForm = item.BaseFormId != 0 ? item.BaseFormId : dataService.Get<ESM.Signatures.REFR>(item.FormId)?.Reference ?? 0;
            if (item.FormId == 0 || baseForm == 0)
            {
                Logging.Write(LogLevel.Warning, "Test world item {0} has no base form, skipped", item.FormId.ToHex());
                return null;
            }

            Vector3 position = item.Position is { Length: >= 3 } ? item.Position.ToVector3() : Vector3.Zero;
            Vector3 rotation = item.Rotation is { Length: >= 3 } ? item.Rotation.ToVector3() : Vector3.Zero;
            return worldState.ObjectManager.CreateAndSpawnObject(item.FormId, 0u, baseForm, item.Scale <= 0 ? 1f : item.Scale,
                rotation, position, item.LocationId, formType: formType);
        }
    }
}
