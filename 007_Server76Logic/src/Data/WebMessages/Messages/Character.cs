using Server76.Common;
using Server76.Logic.Data.Models;
using Server76.Logic.Data.WebMessages.Routing;
using Server76.Logic.MultiNode;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Data.WebMessages.Messages
{
    /// <summary>
    /// Route class of the character endpoints that WebRoutingService scans. A new character's
    /// record is made here; the client then asks the matchmaker for a world with its id and the
    /// character is built in the world (character creation).
    /// </summary>
    internal class Character
    {
        [Route("/gateway/bps/pub/character", "post")]
        public HTTPResponsePacket CreateCharacter(HTTPRequestPacket request)
        {
            AccountSession session = ServiceHost.GetService<AccountService>().GetSessionByToken(request.Headers["x-bps-session"]);
            if (session == null)
                return new HTTPResponsePacket(WebRoutingService.EmptyFailResponse);

            PlayerSession character;
            using (SessionOwnership.EnterLocalMutation(session.AccountInfo.Id))
                character = session.GetNewCharacterSession();
            return new HTTPResponsePacket(Json.Serialize(new { id = character.Id, name = character.Name, is_complete = character.IsComplete }));
        }
    }
}
