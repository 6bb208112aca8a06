/*
 * Answers the GET world settings request with a JSON object {settings: ...}, where the two
 * survival flags are present and true only when the running world is Primary; every other world
 * type gets an empty settings object.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.WebMessages.Routing;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Data.WebMessages.Messages
{
    class WorldSettings
    {
        [Route("/gateway/bps/pub/world/settings", "get")]
        public HTTPResponsePacket GetWorldSettings(HTTPRequestPacket request)
        {
            WorldStateService worldStateService = ServiceHost.GetService<WorldStateService>(false);

            // Non primary worlds will always send these properties as empty
            object responseDataObject = worldStateService.WorldType == Common.WorldTypes.Primary
            ? new
            {
                bEnableSurvivalSettings = true,
                bEnableConsoleMenuDuringSurvival = true,
            }
            : new { };

            // The wrapper keeps the settings key present even when its object is empty.
            string response = Json.Serialize(new { settings = responseDataObject });

            return new HTTPResponsePacket()
            {
                Response = response
            };
        }
    }
}
