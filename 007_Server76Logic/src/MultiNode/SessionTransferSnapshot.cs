/*
 * Builds the transfer payload for an account's selected character from the live session. It
 * refuses when no character is selected or the session is still in a world. It re-queries the
 * player by both account id and player id and exports the character's stored files through
 * SaveStateService. It then bundles account fields, the serialized player, those exports, season
 * and consumable state, and the team-fill setting into one SessionTransferPayload.
 */
using Server76.Logic.Data.Models;
using Server76.Logic.Data.WebMessages.Managers;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.MultiNode;

public static class SessionTransferSnapshot {
    public static SessionTransferPayload Capture(AccountSession session) {
        // A null session fails here too, through the null-conditional.
        if (session?.AccountInfo is null || session.PlayerSession is null) {
            throw new InvalidOperationException(
                "Select a character before transferring a session."
            );
        }

        if (session.ActiveActor is not null) {
            throw new InvalidOperationException(
                "Disconnect and save the existing world session before " +
                    "transferring it."
            );
        }

        Account account = session.AccountInfo;
        PlayerDataService dataService =
            ServiceHost.GetService<PlayerDataService>();
        // Matching on both ids refuses a player id that belongs to another account.
        Player player = dataService.QueryOne<Player>(
            p => p.AccountId == account.Id &&
                p.Id == session.PlayerSession.Id
        ) ?? throw new InvalidOperationException(
            "Selected character does not belong to this account."
        );
        var files = ServiceHost
            .GetService<SaveStateService>()
            .ExportPlayer(account.Id, player.Id);

        return new SessionTransferPayload(
            new TransferAccount(
                account.Id,
                account.Username,
                account.DisplayName,
                account.MasterUidAndBuid,
                account.SubscriptionId,
                account.Role,
                account.IsAdmin
            ),
            player.Id,
            Server76.Common.Json.Serialize(player),
            files.Item1,
            files.Item2,
            SeasonTransferState.Capture(dataService, account.Id),
            MtxConsumables.CaptureForCharacter(account.Id, player.Id),
            session.NuclearWinterTeamFill
        );
    }
}
