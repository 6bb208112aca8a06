/*
 * Turns a challenge's tracked stat name into a numeric id by hashing the name, and turns an id
 * back into a name through a reverse map built once from two fixed name lists. TryGetStatId hashes
 * any non-blank name other than NONE, so it can produce an id that GetStatName has no name for.
 * Older records hold a list position instead of a hash. MigrateLegacyStatId reads any value below
 * the ordinal list's length as such a position and replaces it with the hash of the name there,
 * passing larger values through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Server76.Logic.Common;

namespace Server76.Logic.World.Managers;

// The tracked stat a challenge counts is one of the game's own challenge definitions, known in the files only by the crc32 of its name. Stats are addressed by that id, not by position in any list.
public static class ChallengeStatTable
{
    // The name that stands for "no stat".
    private const string NoStat = "NONE";

    // The id a tracked stat name goes on, NONE and blank names having none.
    public static bool TryGetStatId(string trackedStatName, out uint statId)
    {
        // The out value is 0 whenever the method returns false, so a caller that ignores the
        // result still gets a defined id.
        statId = 0;
        // Null, empty and all-whitespace names are rejected first; the NONE test trims, so " NONE
        // " is rejected too, but a lowercase "none" is not and gets hashed like any other name.
        if (string.IsNullOrWhiteSpace(trackedStatName) || trackedStatName.Trim() == NoStat)
            return false;
        // The name is hashed exactly as given, untrimmed and case-sensitive, so "Caps Found " or
        // "caps found" hashes different bytes from "Caps Found" and lands on a different id.
        statId = Hash(trackedStatName);
        return true;
    }

    /// <summary>
    /// Only names from LegacyOrdinalNames or SnamOnlyNames can come back; an id that TryGetStatId
    /// made from any other name yields null.
    /// </summary>
    public static string? GetStatName(uint statId) => NamesById.TryGetValue(statId, out var name) ? name : null;

    // A record written under the old positional codes. Returns the id it belongs under now, itself when it is already a hashed id.
    public static uint MigrateLegacyStatId(uint statId) => statId < LegacyOrdinalNames.Length
        ? Hash(LegacyOrdinalNames[(int)statId])
        : statId;

    /// <summary>
    /// Takes the bitwise complement of Crc32.Compute, run with polynomial 0x04C11DB7 and a zero
    /// start value over the name's Latin-1 bytes. Changing the polynomial, the start value, the
    /// complement or the encoding would change every id already stored.
    /// </summary>
    private static uint Hash(string name) => ~Crc32.Compute(0x04C11DB7u, 0u,
        Encoding.Latin1.GetBytes(name));

    /// <summary>
    /// Keys the map with the same Hash that TryGetStatId and MigrateLegacyStatId use, so every
    /// listed name's id, whether fresh or migrated, resolves back to that name.
    /// </summary>
    private static Dictionary<uint, string> BuildNamesById()
    {
        var map = new Dictionary<uint, string>();
        // The ordinal list repeats some names, and repeats hash alike, so TryAdd keeps a single
        // entry per id. For example, ordinal 4 and a later ordinal both read "Junk Collected", and
        // both migrate to the same id.
        foreach (var name in LegacyOrdinalNames)
            map.TryAdd(Hash(name), name);
        // These are added after the ordinal names, so if one of them hashed to an id already
        // present, the ordinal name would be the one kept.
        foreach (var name in SnamOnlyNames)
            map.TryAdd(Hash(name), name);
        // The finished map holds exactly the distinct hashes of both lists, which bounds what
        // GetStatName can resolve.
        return map;
    }

    // Ordinal to name, in the positional order of the old codes. Never renumber or remove an entry - records written under an ordinal still name one of these.
    private static readonly string[] LegacyOrdinalNames =
    [
        "Locations Cleared", "Days Passed", "Caps Found", "Most Caps Carried", "Junk Collected", "Chests Looted",
        "Magazines Found", "Food Eaten", "Stimpaks Taken", "Rad-X Taken", "RadAway Taken", "Chems Taken",
        "Fusion Cores Used", "Times Addicted", "Mines Disarmed", "Pants Exploded", "Corpses Eaten",
        "Bobbleheads Collected", "Sandman Kills", "Paralyzing Punches", "Robots Hacked",
        "Mysterious Stranger Visits", "Wasteland Whispers", "Intimidations", "Cores Ejected", "Bright Ideas",
        "Levels Survived", "Days Survived", "Quests Completed", "Misc Objectives Completed",
        "Main Quests Completed", "Side Quests Completed", "Brotherhood of Steel Quests Completed",
        "Critical Strikes", "Sneak Attacks", "Backstabs", "Weapons Disarmed", "Grand Slams", "Fits of Rage",
        "Money Shots", "Grim Reaper Sprints", "Four Leaf Clovers", "Ricochets", "Weapon Mods Created",
        "Plants Harvested", "Chems Crafted", "Food Cooked", "Workshops Unlocked", "Items Scrapped",
        "Objects Built", "Locks Picked", "Current Bounty", "Computers Hacked", "Items Stolen", "Assaults",
        "Murders", "Fatman Deaths", "People", "Buildings", "Power", "Food", "Water", "Happiness", "HSRedMenace",
        "HSAtomicCommand", "HSZetaInvaders", "HSPipfall", "HSJangles", "HSGrognak",
        "PlayedFutureRetroHolotape", "Total Caps Collected", "Total Murders", "Perks Equipped",
        "C.A.M.P.s Set Up", "Quests Completed", "Locations Discovered", "Total Meltdowns", "Heal Thyself",
        "Recipes Learned", "Items Scrapped", "Bartender", "Bodies in Emotion", "Perk Cards Ranked",
        "Food and Drink Consumed", "Health Restored from Food and Drink", "Item Crafted", "Level Up",
        "Photos Taken", "Duels Won", "Friends Made", "Computers Hacked", "Components Added", "Barters",
        "If Wishes were Corpses", "VATS Headshots Hit", "VATS Limbs Crippled", "Critical Shots Hit",
        "Plants Harvested", "Players Revived", "Workshops Claimed", "Simultaneous Workshops Claimed",
        "Regional Workshops Claimed", "Items Consumed", "Locks Picked", "Experience Gained",
        "Experience Gained From Shared Quest", "Items Acquired", "Addictions Cured", "Mutations Acquired",
        "Diseases Caught", "Items Repaired", "Enemy Total Damage Inflicted", "Workshop Objects Crafted",
        "Teams Joined", "Armors Crafted", "Weapons Crafted", "Hours Played", "Total Distance Traveled",
        "Magazines Read", "Challenges Completed", "Wanted Players Killed", "Players Killed", "Players Murdered",
        "Perks Max Ranked", "Holotape Games Played", "Bobbleheads Collected", "Giant Creatures Killed",
        "Location Changed", "Cell Changed", "Junk Collected", "Items Crafted or Scrapped", "Mods Applied",
        "Weapons Improved", "Camera Picture Taken", "Item Spoiled", "Script", "Mod Attached",
        "Nuclear Winter Games Completed", "Nuclear Winter Games Survived", "Nuclear Winter Games Won",
        "Overseer Experience Gained", "Overseer Rank Up", "Nuclear Winter Nukes Launched",
        "Nuclear Winter Minutes In Storm", "Nuclear Winter Minutes In Nuke Zone",
        "Nuclear Winter Minutes Alive", "Nuclear Winter Player Kills In A Match",
        "Nuclear Winter Nuke Player Kills", "Easy Locks Picked", "Average Locks Picked",
        "Hard Locks Picked", "Very Hard Locks Picked", "Experience Gained From Unknown",
        "Experience Gained From Quest Completion", "Experience Gained From Speech Challenges",
        "Experience Gained From Quest Rewards", "Experience Gained Object Construction",
        "Experience Gained From Lockpicking", "Experience Gained From Corpse Loot",
        "Experience Gained From LevelExpSync", "Experience Gained From LootDropOnDeath",
        "Experience Gained From LevelRaise", "Experience Gained From Disarming Traps",
        "Experience Gained From Kills", "Experience Gained From Location Discovery",
        "Experience Gained From Reviving Players", "Experience Gained From Hacking",
        "Experience Gained From Kill Assists", "Experience Gained From Challenge Rewards",
        "Easy Computers Hacked", "Average Computers Hacked", "Hard Computers Hacked",
        "Very Hard Computers Hacked", "Total Creatures Killed", "Total Robots Killed", "Total Insects Killed",
        "Total Animals Killed", "Total Cryptids Killed", "Alien Killed", "Angler Killed",
        "Assaultrons Destroyed", "Beavers Killed", "Brahmin Slaughtered", "Behemoths Killed",
        "Bloodbugs Scorchbeast Killed", "Canines Killed", "Chickens Killed", "Deathclaws Killed",
        "Eyebots Destroyed", "Feral Ghouls Killed", "Flatwoods Monsters Killed", "Fog Crawlers Killed",
        "Foxes Killed", "Glowing Ones Killed", "Grafton Monsters Killed", "Liberators Destroyed",
        "Mirelurks Killed", "Mothmen Killed", "Mr. Handys Destroyed", "Mole Miners Killed", "Molerats Killed",
        "Mutated Wolves Killed", "Opossoms Killed", "Protectrons Destroyed", "Rabbits Killed", "Rad Ants Killed",
        "Rad Roaches Killed", "Rad Scorpions Killed", "Rad Stags Slaughtered", "Scorched Killed",
        "Scorchbeasts Killed", "Scorchbeast Queens Killed", "Sentry Bots Destroyed", "Snallygasters Killed",
        "Squirrels Killed", "Stingwings Killed", "Super Mutants Killed", "Ticks Killed", "Toads Killed",
        "Turrets Destroyed", "Vertibots Destroyed", "Wendigo Killed", "Yao Guais Killed", "Total Enemies Killed",
        "Bosses Killed", "Critters Killed", "Scorched Variants Killed", "Total Gold Bullion Collected"
    ];

    // Names that never got an ordinal, keyed only by their hash.
    private static readonly string[] SnamOnlyNames =
        ["Items Modded", "Bloodbugs Killed", "Nuclear Winter Player Kills", "Plants Harvested (Produce Target)"];

    /// <summary>
    /// Static field initializers run in textual order, so this field must stay below both arrays;
    /// placed above them, BuildNamesById would run while the arrays are still null.
    /// </summary>
    private static readonly Dictionary<uint, string> NamesById = BuildNamesById();
}
