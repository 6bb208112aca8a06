/*
 * Spawns bot players for a Babylon match that look like real players to everyone else.
 * SpawnBabylonAIPlayers picks names, genders and base spawn points, then calls CreateFakePlayer
 * for each bot and gives the bots skills from a roster. CreateFakePlayer builds the actor with a
 * fake account and player session, switches on Babylon AI, joins the bot to a team, sends its
 * customization and casts a random map vote. Init must run first, because every spawn reads the
 * two static service fields it fills.
 */
using System.Numerics;

using Server76.Common;
using Server76.Logic.AI.Logic;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using Server76.Logic.WorldSpaceSim;

using Account = Server76.Logic.Data.Models.Account;
using PlayerSession = Server76.Logic.Data.Models.PlayerSession;
using NPCs = Server76.Logic.Common.FormIDRemapper.FormIndexLists.NPCs;
using RaceList = Server76.Logic.Common.FormIDRemapper.FormIndexLists.RaceList;

namespace Server76.Logic.World.Babylon;

public class BabylonAIPlayer
{
    #region Fields
    
    /// <summary>
    /// Static, so one Init call fills these for every instance; they stay null until Init runs.
    /// </summary>
    private static WorldStateService worldState;
    private static LobbyService lobby;
    
    #endregion
    
    #region Methods

    public void Init()
    {
        // The null check makes repeat Init calls no-ops.
        if (worldState == null)
        {
            worldState = ServiceHost.GetService<WorldStateService>();
            lobby = ServiceHost.GetService<LobbyService>();
        }
    }

    public List<Actor> SpawnBabylonAIPlayers(int quantity, BabylonMatch babylonMatch)
    {
        var actors = new List<Actor>();

        // The count is capped by the gamertags array (51 names), so asking for 60 bots gives 51,
        // named with the first names in order. Every bot uses the same location id.
        for (int i = 0; i < quantity && i < gamertags.Length; i++)
            actors.Add(CreateFakePlayer(isFemale: MersenneRandom.Random(0, 100) < 50, gamertags[i], TypeHelpers.Random(spawnPositions), 0x002B802D, babylonMatch));

        // The roster is sized to the actors actually created, so skills[j] lines up with
        // actors[j]. Actors without Babylon AI keep their default skill.
        var skills = BabylonBotSkill.Roster(actors.Count);
        for (var j = 0; j < actors.Count; j++)
        {
            var ai = actors[j].AI?.Babylon;
            if (ai != null)
            {
                ai.Skill = skills[j];
                Logging.Write(LogLevel.Info, "NW bot {0}: skill {1}", actors[j].Name, skills[j]);
            }
        }

        return actors;
    }

    public Actor CreateFakePlayer(bool isFemale, string playerName, Vector3 position, uint locationId, BabylonMatch match)
    {
        // presetFemale and presetMale only supply the index range here, so each must stay the same
        // length as its matching NPC list (8 and 5 today).
        NPCs preset = 0;
        Actor spawnedActor = null;
        // This id is only passed to SimulateSocialData further down.
        var id = (ulong)MersenneRandom.Random(0, 1000000);

        if (isFemale)
            preset = presetFemaleNPCs[MersenneRandom.Random(0, presetFemale.Count)];
        else preset = presetMaleNPCs[MersenneRandom.Random(0, presetMale.Count)];

        var worldSim = worldState.WorldSim;
        var groundPos = worldSim.RandomPositionAround(position, locationId, 2048f);
        // A zero vector means no ground point was found within 2048 units. The bot then falls back
        // to a random offset of up to 700 units in X and Y from the base point.
        if (groundPos != Vector3.Zero)
        {
            position = groundPos;
        }
        else
        {
            var angle = MersenneRandom.Random(0f, MathF.PI * 2f);
            var dist = MersenneRandom.Random(0f, 700f);
            position += new Vector3(MathF.Cos(angle) * dist, MathF.Sin(angle) * dist, 0f);
        }

        // Both branches end here, so the final Z always comes from the terrain height.
        position.Z = worldSim.FindHeight(position, locationId);

        spawnedActor = worldState.NPCDataHelper.BuildNPC(
            worldState.PoolService.GetFreeID(PoolTypes.ENTITY),
            resourceID: 7,
            spawnMarker: 0,
            playerName,
            preset,
            RaceList.Human,
            preset,
            location: locationId,
            null, position);

        // The session gets a throwaway account with fresh GUIDs and the maximum uint as its id.
        // That lets it take part in the peer and social paths as if it were a player.
        spawnedActor.Session = new AccountSession(new Account()
        {
            DisplayName = playerName,
            IsAdmin = false,
            MasterUidAndBuid = Guid.NewGuid(),
            SubscriptionId = Guid.NewGuid(),
            Role = "Fake",
            Id = uint.MaxValue,
        });

        var playerSession = new PlayerSession()
        {
            Created = 10,
            ExperiencePoints = 6033,
            IsComplete = true,
            Level = MersenneRandom.Random(1, 50),
            Name = playerName,
            OverseerRank = MersenneRandom.Random(1, 100)
        };

        // The player session and active actor are attached before the peer is registered and the
        // bot becomes active.
        spawnedActor.Session.SetPlayerSession(playerSession);
        spawnedActor.Session.SetActiveActor(spawnedActor);
        spawnedActor.Session.SetPeer();
        spawnedActor.Session.SetActive();
        spawnedActor.IsAI = true;
        spawnedActor.CharGen = RandomCharGen(isFemale);
        spawnedActor.Female = isFemale;

        // Babylon mode is switched on only after the session and IsAI are set.
        // WearRememberedOutfit runs after it, because the Babylon AI object it needs may only
        // exist once this mode is on.
        spawnedActor.AI.EnableBabylonMode(match);

        // Assigned after EnableBabylonMode so the actor's max health is set last.
        spawnedActor.SetMaxHealth(250f, "NW bot matches player health");

        spawnedActor.AI.Babylon?.WearRememberedOutfit();
                
        // The session is added to the active peers before team assignment, so the team code sees
        // the bot as a peer.
        worldState.AddToActivePeers(spawnedActor.Session);
        worldState.TeamManager.BabylonGetAvailableTeam(spawnedActor.Session);
        // The avatar is picked at random from the avatars list.
        lobby.SimulateSocialData(spawnedActor, id, playerName, Guid.NewGuid(), avatars[MersenneRandom.Random(0, avatars.Count)]);
        
        // Queue character customize update after a short delay
        worldState.TimerService.CreateTimer(2, _ =>
        {
            // The lambda captures the actor and sends its appearance to everyone once, when the
            // one-shot timer fires.
            worldState.QueueAll(spawnedActor.GetCharacterCustomize());
        }, repeat: false, dontLog: false);

        var randomCoinFlip = (uint)MersenneRandom.Random(0, 2); // 0 or 1
        if (randomCoinFlip == 0)
        {
            // The vote is counted on the BabylonManager's current match, not on the match
            // argument. A zero adds to map 0's tally, a one to map 1's.
            worldState.BabylonManager.Match.State.map0votes++;
        }
        else
        {
            worldState.BabylonManager.Match.State.map1votes++;
        }

        // The same random index is broadcast, so clients show the bot's vote the same way the
        // tally records it.
        worldState.QueueAll(MessageTransformer.New<QuickPlayMapVotingVoteCastedMsg>(item =>
        {                                     
            item.VotedMapIndex = randomCoinFlip;
            item.PlayerEntityID = spawnedActor.EntityId;
        }));

        return spawnedActor;
    }

    private static CharacterCustomizationNetworkData RandomCharGen(bool isFemale)
    {
        // Female characters always get facial hair id 0. The body weights are fixed, so only the
        // hair, eye and colour ids vary between bots.
        var data = new CharacterCustomizationNetworkData
        {
            IsFemale = isFemale,
            uiHairColorID = (uint)MersenneRandom.Random(0, 32),
            uiHeadPartHairID = (uint)MersenneRandom.Random(0, 30),
            uiHeadPartFacialHairID = (uint)(isFemale ? 0 : MersenneRandom.Random(0, 20)),
            uiHeadPartEyeID = (uint)MersenneRandom.Random(0, 16),
            BodyTypeWeights = new[] { 57f, 41f, 0f }
        };

        // The tint is only set when a palette entry already exists; an empty list is left
        // untouched.
        if (data.TintPalettes.Count > 0)
        {
            data.TintPalettes[0].ucColorIndex = (byte)MersenneRandom.Random(0, 16);
        }
        return data;
    }

    #endregion
    
    #region Properties
    
    /// <summary>
    /// One entry per possible bot; the length of this array is the hard cap on the bot count.
    /// </summary>
    private readonly string[] gamertags =
    [
        "PixelPhantom42",
        "ToxicTacoXL",
        "GhostSniperX7",
        "LavaPenguin23",
        "NeonWraith92",
        "IronNachoX",
        "SilentVoltage",
        "ApexSloth99",
        "QuantumLobster",
        "SavageMuffinX",
        "FrostedReaper",
        "TurboDuckNuke",
        "VenomousKoala",
        "ShadowPickle47",
        "PlasmaBeardX",
        "TitanFrogger",
        "CactusCrusher",
        "StealthyBagelX",
        "DoomHamster77",
        "VoltageUnicorn",
        "RocketPandaEX",
        "BionicOtter21",
        "SkullBananaX",
        "InfernoWaffle",
        "MadPixelShark",
        "TurboPlatypusX",
        "CrypticWalrus",
        "BananaPhantom",
        "ZeroRaptorXL",
        "ChaoticShrimp",
        "OmegaToastX",
        "MysticFerret77",
        "ShadowSpaghetti",
        "ToxicSlurpee",
        "VenomDuckling",
        "NuclearNoodle",
        "PlasmaCorgiX",
        "DigitalTyrant21",
        "GalacticPickaxe",
        "FrostedChurro",
        "SavagePenguinX",
        "RustyKatana77",
        "InfernoCupcake",
        "PhantomTurnip",
        "QuantumBadger",
        "TurboRaptorX",
        "ChaoticPickaxe",
        "VenomousDonut",
        "NeonVulture77",
        "PixelMooseXL",
        "Selbenia"
    ];

    /// <summary>
    /// Only the Count of this list is read, to pick an index into presetMaleNPCs.
    /// </summary>
    private static List<uint> presetMale =
    [
        4022654,
        4022655,
        4022662,
        4022663,
        4022721
    ];

    private static List<NPCs> presetMaleNPCs =
    [
        (NPCs)1500,
        (NPCs)1501,
        (NPCs)1508,
        (NPCs)1509,
        (NPCs)1512
    ];

    private static List<uint> presetFemale =
    [
        4022653,
        4022656,
        4022658,
        4022659,
        4022660,
        4022661,
        4022664,
        4022665
    ];

    /// <summary>
    /// Picked at random by index and passed to BuildNPC as the bot's preset.
    /// </summary>
    private static List<NPCs> presetFemaleNPCs =
    [
        (NPCs)1499,
        (NPCs)1502,
        (NPCs)1504,
        (NPCs)1505,
        (NPCs)1506,
        (NPCs)1507,
        (NPCs)1510,
        (NPCs)1511
    ];

    /// <summary>
    /// One of these values is passed to SimulateSocialData for each bot.
    /// </summary>
    private static List<uint> avatars =
    [
        4176675,
        4176678,
        4176680,
        4176684,
        4176685,
        4176686,
        4176687,
        4176739,
        4176740,
        4176741,
        4285998,
        4285999,
        4286000,
        4286001,
        4286002
    ];

    /// <summary>
    /// Base points for spawning. The bot ends up near one of them after the ground search or the
    /// random offset, with its Z replaced by FindHeight.
    /// </summary>
    private List<Vector3> spawnPositions =
    [
        new Vector3(899.2001f, 7.1333337f, 2878.5715f),
        new Vector3(698.00006f, 1236.6001f, 2659.4287f),
        new Vector3(3036.2668f, 3418.867f, 2876.5715f),
        new Vector3(188.20001f, 337.80002f, 2876.5715f),
        new Vector3(513.4667f, 3155.5334f, 2620.5715f),
        new Vector3(221.06668f, 157.93333f, 2876.5715f),
        new Vector3(23.733335f, 3348.3335f, 2620.5715f),
        new Vector3(464.8667f, 3098.2002f, 2633.286f),
        new Vector3(440.73337f, 1382.8f, 2633.286f),
    ];
    #endregion


}
