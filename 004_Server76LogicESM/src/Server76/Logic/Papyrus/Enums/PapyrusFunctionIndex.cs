/*
 * Names the numeric function codes found in condition records and script calls, and gives every
 * member a Description attribute from System.ComponentModel whose text is a function name. The
 * codes come in ascending runs. An explicit value starts each run, and each member without a value
 * counts up by one from the member before it, so inside a run a member's position decides its
 * code. After the highest code come alias members. Each reuses an existing member's value and
 * repeats that member's Description, so reading the Description for a shared value gives the same
 * text whichever name the runtime reports. Last come placeholder names numbered upward from
 * 0x10000.
 */
using System.ComponentModel;

namespace Server76.Logic.Papyrus.Enums;

/// <summary>
/// Maps each numeric condition or script function code found in game data to a named member. The
/// numbers are the codes stored in the data files, so changing a member's value makes existing
/// records read as a different function. The underlying type is uint, so codes are unsigned and
/// every known code, up to 12000, fits. A code with no member can still be cast to this type. It
/// then carries no name and no Description, and ToString gives only the number.
/// </summary>
public enum PapyrusFunctionIndex : uint
{
    /// <summary>
    /// Zero is a named code. default(PapyrusFunctionIndex), a new array element and an unassigned
    /// field therefore all read as GetWantBlocking, and the type alone cannot tell a stored 0 from
    /// a value that was never set.
    /// </summary>
    [Description("GetWantBlocking")]
    GetWantBlocking = 0,

    /// <summary>
    /// Codes 2 to 4 have no member. A cast such as (PapyrusFunctionIndex)3 still compiles and runs,
    /// and Enum.IsDefined returns false for it, so IsDefined is the check that separates unknown
    /// codes from named ones.
    /// </summary>
    [Description("GetDistance")]
    GetDistance = 1,

    [Description("GetLocked")]
    GetLocked = 5,

    /// <summary>
    /// Code 7 has no member between GetPos at 6 and GetAngle at 8, and neither does 9, which falls
    /// before GetStartingPos at 10. Many gaps like these follow: numbers that data may hold but
    /// this type does not name.
    /// </summary>
    [Description("GetPos")]
    GetPos = 6,

    [Description("GetAngle")]
    GetAngle = 8,

    [Description("GetStartingPos")]
    GetStartingPos = 10,

    [Description("GetStartingAngle")]
    GetStartingAngle = 11,

    [Description("GetSecondsPassed")]
    GetSecondsPassed = 12,

    /// <summary>
    /// Code 14 is shared with the alias GetActorValue further down. The two compare equal, one
    /// switch cannot list both as case labels because that would be a duplicate constant, and
    /// ToString on 14 may return either name.
    /// </summary>
    [Description("GetValue")]
    GetValue = 14,

    [Description("GetCurrentTime")]
    GetCurrentTime = 18,

    [Description("GetScale")]
    GetScale = 24,

    [Description("IsMoving")]
    IsMoving = 25,

    [Description("IsTurning")]
    IsTurning = 26,

    [Description("GetLineOfSight")]
    GetLineOfSight = 27,

    /// <summary>
    /// GetLineOfSight is 27 and this is 32, so 28 to 31 are unnamed. Every member up to
    /// IsActorsTurfActive carries an explicit value, so moving lines within that stretch changes no
    /// code.
    /// </summary>
    [Description("GetInSameCell")]
    GetInSameCell = 32,

    [Description("GetDisabled")]
    GetDisabled = 35,

    [Description("MenuPaused")]
    MenuPaused = 36,

    [Description("GetDisease")]
    GetDisease = 39,

    [Description("GetClothingValue")]
    GetClothingValue = 41,

    [Description("SameFaction")]
    SameFaction = 42,

    [Description("SameRace")]
    SameRace = 43,

    [Description("SameSex")]
    SameSex = 44,

    [Description("GetDetected")]
    GetDetected = 45,

    /// <summary>
    /// Three names carry 46: this one and the aliases GetIsDead and IsDead. Both aliases repeat the
    /// Description GetDead, so reading the attribute from whichever field the runtime picks for 46
    /// yields the same text.
    /// </summary>
    [Description("GetDead")]
    GetDead = 46,

    [Description("GetItemCount")]
    GetItemCount = 47,

    [Description("GetGold")]
    GetGold = 48,

    [Description("GetSleeping")]
    GetSleeping = 49,

    [Description("GetTalkedToPC")]
    GetTalkedToPC = 50,

    [Description("GetQuestRunning")]
    GetQuestRunning = 56,

    /// <summary>
    /// Code 58 is also reachable as the alias GetStage, so parsing the text "GetStage" with
    /// Enum.Parse gives this same value.
    /// </summary>
    [Description("GetStageCurrentInstance")]
    GetStageCurrentInstance = 58,

    /// <summary>
    /// Code 59 is shared with the alias GetStageDone, so a switch that already has this case cannot
    /// add a case for GetStageDone.
    /// </summary>
    [Description("GetStageDoneCurrentInstance")]
    GetStageDoneCurrentInstance = 59,

    [Description("GetFactionRankDifference")]
    GetFactionRankDifference = 60,

    [Description("GetAlarmed")]
    GetAlarmed = 61,

    [Description("IsRaining")]
    IsRaining = 62,

    [Description("GetAttacked")]
    GetAttacked = 63,

    [Description("GetIsCreature")]
    GetIsCreature = 64,

    [Description("GetLockLevel")]
    GetLockLevel = 65,

    [Description("GetShouldAttack")]
    GetShouldAttack = 66,

    [Description("GetInCell")]
    GetInCell = 67,

    [Description("GetIsClass")]
    GetIsClass = 68,

    [Description("GetIsRace")]
    GetIsRace = 69,

    /// <summary>
    /// Code 70 is shared with the alias GetSex. Enum.GetNames lists both names, so code that builds
    /// a name-to-code table from GetNames sees 70 twice.
    /// </summary>
    [Description("GetIsSex")]
    GetIsSex = 70,

    [Description("GetInFaction")]
    GetInFaction = 71,

    [Description("GetIsID")]
    GetIsID = 72,

    [Description("GetFactionRank")]
    GetFactionRank = 73,

    [Description("GetGlobalValue")]
    GetGlobalValue = 74,

    [Description("IsSnowing")]
    IsSnowing = 75,

    [Description("GetRandomPercent")]
    GetRandomPercent = 77,

    [Description("WouldBeStealing")]
    WouldBeStealing = 79,

    [Description("GetLevel")]
    GetLevel = 80,

    [Description("IsRotating")]
    IsRotating = 81,

    [Description("GetDeadCount")]
    GetDeadCount = 84,

    [Description("GetIsAlerted")]
    GetIsAlerted = 91,

    [Description("GetPlayerControlsDisabled")]
    GetPlayerControlsDisabled = 98,

    [Description("GetHeadingAngle")]
    GetHeadingAngle = 99,

    [Description("IsWeaponMagicOut")]
    IsWeaponMagicOut = 101,

    [Description("IsTorchOut")]
    IsTorchOut = 102,

    [Description("IsShieldOut")]
    IsShieldOut = 103,

    [Description("IsActionRef")]
    IsActionRef = 105,

    [Description("IsFacingUp")]
    IsFacingUp = 106,

    [Description("GetKnockedState")]
    GetKnockedState = 107,

    [Description("GetWeaponAnimType")]
    GetWeaponAnimType = 108,

    [Description("IsWeaponSkillType")]
    IsWeaponSkillType = 109,

    [Description("GetCurrentAIPackage")]
    GetCurrentAIPackage = 110,

    [Description("IsWaiting")]
    IsWaiting = 111,

    [Description("IsIdlePlaying")]
    IsIdlePlaying = 112,

    [Description("IsIntimidatedbyPlayer")]
    IsIntimidatedbyPlayer = 116,

    [Description("IsPlayerInRegion")]
    IsPlayerInRegion = 117,

    [Description("GetActorAggroRadiusViolated")]
    GetActorAggroRadiusViolated = 118,

    [Description("GetCrime")]
    GetCrime = 122,

    [Description("IsGreetingPlayer")]
    IsGreetingPlayer = 123,

    [Description("IsGuard")]
    IsGuard = 125,

    [Description("HasBeenEaten")]
    HasBeenEaten = 127,

    [Description("GetStaminaPercentage")]
    GetStaminaPercentage = 128,

    [Description("HasBeenRead")]
    HasBeenRead = 129,

    [Description("GetDying")]
    GetDying = 130,

    [Description("GetSceneActionPercent")]
    GetSceneActionPercent = 131,

    [Description("WouldRefuseCommand")]
    WouldRefuseCommand = 132,

    [Description("SameFactionAsPC")]
    SameFactionAsPC = 133,

    [Description("SameRaceAsPC")]
    SameRaceAsPC = 134,

    [Description("SameSexAsPC")]
    SameSexAsPC = 135,

    [Description("GetIsReference")]
    GetIsReference = 136,

    [Description("IsTalking")]
    IsTalking = 141,

    [Description("GetComponentCount")]
    GetComponentCount = 142,

    [Description("GetCurrentAIProcedure")]
    GetCurrentAIProcedure = 143,

    [Description("GetTrespassWarningLevel")]
    GetTrespassWarningLevel = 144,

    [Description("IsTrespassing")]
    IsTrespassing = 145,

    [Description("IsInMyOwnedCell")]
    IsInMyOwnedCell = 146,

    [Description("GetWindSpeed")]
    GetWindSpeed = 147,

    [Description("GetCurrentWeatherPercent")]
    GetCurrentWeatherPercent = 148,

    [Description("GetIsCurrentWeather")]
    GetIsCurrentWeather = 149,

    [Description("IsContinuingPackagePCNear")]
    IsContinuingPackagePCNear = 150,

    [Description("GetIsCrimeFaction")]
    GetIsCrimeFaction = 152,

    [Description("CanHaveFlames")]
    CanHaveFlames = 153,

    [Description("HasFlames")]
    HasFlames = 154,

    /// <summary>
    /// Code 157 is shared with the alias Eval_GetOpenState, whose Description repeats GetOpenState.
    /// </summary>
    [Description("GetOpenState")]
    GetOpenState = 157,

    [Description("GetSitting")]
    GetSitting = 159,

    [Description("GetIsCurrentPackage")]
    GetIsCurrentPackage = 161,

    [Description("IsCurrentFurnitureRef")]
    IsCurrentFurnitureRef = 162,

    [Description("IsCurrentFurnitureObj")]
    IsCurrentFurnitureObj = 163,

    [Description("GetDayOfWeek")]
    GetDayOfWeek = 170,

    [Description("GetTalkedToPCParam")]
    GetTalkedToPCParam = 172,

    [Description("IsPCSleeping")]
    IsPCSleeping = 175,

    [Description("IsPCAMurderer")]
    IsPCAMurderer = 176,

    [Description("HasSameEditorLocationAsRef")]
    HasSameEditorLocationAsRef = 180,

    [Description("HasSameEditorLocationAsRefAlias")]
    HasSameEditorLocationAsRefAlias = 181,

    [Description("GetEquipped")]
    GetEquipped = 182,

    [Description("IsSwimming")]
    IsSwimming = 185,

    [Description("GetAmountSoldStolen")]
    GetAmountSoldStolen = 190,

    [Description("GetIgnoreCrime")]
    GetIgnoreCrime = 192,

    [Description("GetPCExpelled")]
    GetPCExpelled = 193,

    [Description("GetPCFactionMurder")]
    GetPCFactionMurder = 195,

    [Description("GetPCEnemyofFaction")]
    GetPCEnemyofFaction = 197,

    [Description("GetPCFactionAttack")]
    GetPCFactionAttack = 199,

    [Description("GetDestroyed")]
    GetDestroyed = 203,

    [Description("HasMagicEffect")]
    HasMagicEffect = 214,

    [Description("GetDefaultOpen")]
    GetDefaultOpen = 215,

    [Description("IsSpellTarget")]
    IsSpellTarget = 223,

    [Description("GetVATSMode")]
    GetVATSMode = 224,

    [Description("GetPersuasionNumber")]
    GetPersuasionNumber = 225,

    [Description("GetVampireFeed")]
    GetVampireFeed = 226,

    [Description("GetCannibal")]
    GetCannibal = 227,

    [Description("GetIsClassDefault")]
    GetIsClassDefault = 228,

    [Description("GetClassDefaultMatch")]
    GetClassDefaultMatch = 229,

    [Description("GetInCellParam")]
    GetInCellParam = 230,

    [Description("GetPlayerDialogueInput")]
    GetPlayerDialogueInput = 231,

    [Description("GetVatsTargetHeight")]
    GetVatsTargetHeight = 235,

    [Description("GetIsGhost")]
    GetIsGhost = 237,

    [Description("GetUnconscious")]
    GetUnconscious = 242,

    [Description("GetRestrained")]
    GetRestrained = 244,

    [Description("GetIsUsedItem")]
    GetIsUsedItem = 246,

    [Description("GetIsUsedItemType")]
    GetIsUsedItemType = 247,

    [Description("IsScenePlaying")]
    IsScenePlaying = 248,

    [Description("IsInDialogueWithPlayer")]
    IsInDialogueWithPlayer = 249,

    /// <summary>
    /// Code 250 is shared with the alias GetLocAlreadyCleared, so comparisons against either name
    /// match the same stored code.
    /// </summary>
    [Description("GetLocationCleared")]
    GetLocationCleared = 250,

    [Description("GetIsPlayableRace")]
    GetIsPlayableRace = 254,

    [Description("GetOffersServicesNow")]
    GetOffersServicesNow = 255,

    [Description("HasAssociationType")]
    HasAssociationType = 258,

    [Description("HasFamilyRelationship")]
    HasFamilyRelationship = 259,

    [Description("HasParentRelationship")]
    HasParentRelationship = 261,

    [Description("IsWarningAbout")]
    IsWarningAbout = 262,

    [Description("IsWeaponOut")]
    IsWeaponOut = 263,

    [Description("HasSpell")]
    HasSpell = 264,

    [Description("IsTimePassing")]
    IsTimePassing = 265,

    [Description("IsPleasant")]
    IsPleasant = 266,

    [Description("IsCloudy")]
    IsCloudy = 267,

    [Description("IsSmallBump")]
    IsSmallBump = 274,

    [Description("IsInInteriorAcousticSpace")]
    IsInInteriorAcousticSpace = 276,

    [Description("GetBaseValue")]
    GetBaseValue = 277,

    [Description("IsOwner")]
    IsOwner = 278,

    [Description("IsCellOwner")]
    IsCellOwner = 280,

    [Description("IsHorseStolen")]
    IsHorseStolen = 282,

    [Description("IsLeftUp")]
    IsLeftUp = 285,

    [Description("IsSneaking")]
    IsSneaking = 286,

    [Description("IsRunning")]
    IsRunning = 287,

    [Description("GetFriendHit")]
    GetFriendHit = 288,

    /// <summary>
    /// Code 289 is shared with the alias GetInCombat. Since ToString on a shared value may return
    /// either name, logs can show either one for the same stored 289.
    /// </summary>
    [Description("IsInCombat")]
    IsInCombat = 289,

    /// <summary>
    /// IsFurnitureEntryType and the like aside, 290 to 299 have no member between IsInCombat at 289
    /// and this 300. Code 300 is shared with the alias IsCellInteriorAndConsiderParent.
    /// </summary>
    [Description("IsInInterior")]
    IsInInterior = 300,

    [Description("IsWaterObject")]
    IsWaterObject = 304,

    [Description("GetPlayerAction")]
    GetPlayerAction = 305,

    [Description("IsActorUsingATorch")]
    IsActorUsingATorch = 306,

    [Description("IsXBox")]
    IsXBox = 309,

    [Description("GetInWorldspace")]
    GetInWorldspace = 310,

    [Description("GetPCMiscStat")]
    GetPCMiscStat = 312,

    [Description("GetPairedAnimation")]
    GetPairedAnimation = 313,

    [Description("IsActorAVictim")]
    IsActorAVictim = 314,

    [Description("GetTotalPersuasionNumber")]
    GetTotalPersuasionNumber = 315,

    [Description("GetIdleDoneOnce")]
    GetIdleDoneOnce = 318,

    [Description("GetNoRumors")]
    GetNoRumors = 320,

    [Description("GetCombatState")]
    GetCombatState = 323,

    [Description("GetWithinPackageLocation")]
    GetWithinPackageLocation = 325,

    [Description("IsRidingMount")]
    IsRidingMount = 327,

    [Description("IsFleeing")]
    IsFleeing = 329,

    [Description("IsInDangerousWater")]
    IsInDangerousWater = 332,

    [Description("GetIgnoreFriendlyHits")]
    GetIgnoreFriendlyHits = 338,

    [Description("IsPlayersLastRiddenMount")]
    IsPlayersLastRiddenMount = 339,

    [Description("IsActor")]
    IsActor = 353,

    [Description("IsEssential")]
    IsEssential = 354,

    [Description("IsPlayerMovingIntoNewSpace")]
    IsPlayerMovingIntoNewSpace = 358,

    [Description("GetInCurrentLocation")]
    GetInCurrentLocation = 359,

    [Description("GetInCurrentLocationAlias")]
    GetInCurrentLocationAlias = 360,

    [Description("GetTimeDead")]
    GetTimeDead = 361,

    /// <summary>
    /// Code 362 is shared with the alias GetLinkedRef, whose Description repeats HasLinkedRef.
    /// </summary>
    [Description("HasLinkedRef")]
    HasLinkedRef = 362,

    [Description("IsChild")]
    IsChild = 365,

    [Description("GetStolenItemValueNoCrime")]
    GetStolenItemValueNoCrime = 366,

    [Description("GetLastPlayerAction")]
    GetLastPlayerAction = 367,

    [Description("IsPlayerActionActive")]
    IsPlayerActionActive = 368,

    [Description("IsTalkingActivatorActor")]
    IsTalkingActivatorActor = 370,

    [Description("IsOnChems")]
    IsOnChems = 371,

    [Description("IsInList")]
    IsInList = 372,

    [Description("GetStolenItemValue")]
    GetStolenItemValue = 373,

    [Description("GetCrimeGoldViolent")]
    GetCrimeGoldViolent = 375,

    [Description("GetCrimeGoldNonviolent")]
    GetCrimeGoldNonviolent = 376,

    [Description("IsOwnedBy")]
    IsOwnedBy = 378,

    [Description("GetCommandDistance")]
    GetCommandDistance = 380,

    [Description("GetCommandLocationDistance")]
    GetCommandLocationDistance = 381,

    [Description("GetHitLocation")]
    GetHitLocation = 390,

    [Description("IsPC1stPerson")]
    IsPC1stPerson = 391,

    [Description("GetCauseofDeath")]
    GetCauseofDeath = 396,

    [Description("IsLimbGone")]
    IsLimbGone = 397,

    [Description("IsWeaponInList")]
    IsWeaponInList = 398,

    [Description("IsBribedbyPlayer")]
    IsBribedbyPlayer = 402,

    [Description("GetRelationshipRank")]
    GetRelationshipRank = 403,

    [Description("GetVATSValue")]
    GetVATSValue = 407,

    [Description("IsKiller")]
    IsKiller = 408,

    [Description("IsKillerObject")]
    IsKillerObject = 409,

    [Description("GetFactionCombatReaction")]
    GetFactionCombatReaction = 410,

    [Description("Exists")]
    Exists = 414,

    [Description("GetGroupMemberCount")]
    GetGroupMemberCount = 415,

    [Description("GetGroupTargetCount")]
    GetGroupTargetCount = 416,

    [Description("GetIsVoiceType")]
    GetIsVoiceType = 426,

    [Description("GetPlantedExplosive")]
    GetPlantedExplosive = 427,

    [Description("IsScenePackageRunning")]
    IsScenePackageRunning = 429,

    /// <summary>
    /// Code 430 is shared with the alias GetHealthPercent, so Enum.Parse of either text returns
    /// 430.
    /// </summary>
    [Description("GetHealthPercentage")]
    GetHealthPercentage = 430,

    [Description("GetIsObjectType")]
    GetIsObjectType = 432,

    [Description("PlayerVisualDetection")]
    PlayerVisualDetection = 434,

    [Description("PlayerAudioDetection")]
    PlayerAudioDetection = 435,

    [Description("GetIsCreatureType")]
    GetIsCreatureType = 437,

    [Description("HasKey")]
    HasKey = 438,

    [Description("IsFurnitureEntryType")]
    IsFurnitureEntryType = 439,

    /// <summary>
    /// Code 444 is shared with the alias GetInCurrentLocFormList.
    /// </summary>
    [Description("GetInCurrentLocationFormList")]
    GetInCurrentLocationFormList = 444,

    [Description("GetInZone")]
    GetInZone = 445,

    [Description("GetVelocity")]
    GetVelocity = 446,

    [Description("GetGraphVariableFloat")]
    GetGraphVariableFloat = 447,

    [Description("HasPerk")]
    HasPerk = 448,

    [Description("GetFactionRelation")]
    GetFactionRelation = 449,

    [Description("IsLastIdlePlayed")]
    IsLastIdlePlayed = 450,

    [Description("GetPlayerTeammate")]
    GetPlayerTeammate = 453,

    [Description("GetPlayerTeammateCount")]
    GetPlayerTeammateCount = 454,

    [Description("GetActorCrimePlayerEnemy")]
    GetActorCrimePlayerEnemy = 458,

    [Description("GetCrimeGold")]
    GetCrimeGold = 459,

    [Description("IsPlayerGrabbedRef")]
    IsPlayerGrabbedRef = 463,

    [Description("GetKeywordItemCount")]
    GetKeywordItemCount = 465,

    [Description("GetDestructionStage")]
    GetDestructionStage = 470,

    [Description("GetIsAlignment")]
    GetIsAlignment = 473,

    [Description("IsProtected")]
    IsProtected = 476,

    [Description("GetThreatRatio")]
    GetThreatRatio = 477,

    [Description("GetIsUsedItemEquipType")]
    GetIsUsedItemEquipType = 479,

    [Description("GetPlayerActivated")]
    GetPlayerActivated = 483,

    [Description("GetFullyEnabledActorsInHigh")]
    GetFullyEnabledActorsInHigh = 485,

    [Description("IsCarryable")]
    IsCarryable = 487,

    [Description("GetConcussed")]
    GetConcussed = 488,

    [Description("GetMapMarkerVisible")]
    GetMapMarkerVisible = 491,

    [Description("PlayerKnows")]
    PlayerKnows = 493,

    [Description("GetPermanentValue")]
    GetPermanentValue = 494,

    [Description("GetKillingBlowLimb")]
    GetKillingBlowLimb = 495,

    [Description("CanPayCrimeGold")]
    CanPayCrimeGold = 497,

    [Description("GetDaysInJail")]
    GetDaysInJail = 499,

    [Description("EPAlchemyGetMakingPoison")]
    EPAlchemyGetMakingPoison = 500,

    [Description("EPAlchemyEffectHasKeyword")]
    EPAlchemyEffectHasKeyword = 501,

    [Description("GetAllowWorldInteractions")]
    GetAllowWorldInteractions = 503,

    [Description("DialogueGetAv")]
    DialogueGetAv = 506,

    [Description("DialogueHasPerk")]
    DialogueHasPerk = 507,

    [Description("GetLastHitCritical")]
    GetLastHitCritical = 508,

    [Description("DialogueGetItemCount")]
    DialogueGetItemCount = 510,

    [Description("LastCrippledCondition")]
    LastCrippledCondition = 511,

    [Description("HasSharedPowerGrid")]
    HasSharedPowerGrid = 512,

    [Description("IsCombatTarget")]
    IsCombatTarget = 513,

    [Description("GetVATSRightAreaFree")]
    GetVATSRightAreaFree = 515,

    [Description("GetVATSLeftAreaFree")]
    GetVATSLeftAreaFree = 516,

    [Description("GetVATSBackAreaFree")]
    GetVATSBackAreaFree = 517,

    [Description("GetVATSFrontAreaFree")]
    GetVATSFrontAreaFree = 518,

    [Description("GetIsLockBroken")]
    GetIsLockBroken = 519,

    [Description("IsPS3")]
    IsPS3 = 520,

    [Description("IsWindowsPC")]
    IsWindowsPC = 521,

    [Description("GetVATSRightTargetVisible")]
    GetVATSRightTargetVisible = 522,

    [Description("GetVATSLeftTargetVisible")]
    GetVATSLeftTargetVisible = 523,

    [Description("GetVATSBackTargetVisible")]
    GetVATSBackTargetVisible = 524,

    [Description("GetVATSFrontTargetVisible")]
    GetVATSFrontTargetVisible = 525,

    [Description("IsInCriticalStage")]
    IsInCriticalStage = 528,

    [Description("GetXPForNextLevel")]
    GetXPForNextLevel = 530,

    [Description("GetInfamy")]
    GetInfamy = 533,

    [Description("GetInfamyViolent")]
    GetInfamyViolent = 534,

    [Description("GetInfamyNonViolent")]
    GetInfamyNonViolent = 535,

    [Description("GetTypeCommandPerforming")]
    GetTypeCommandPerforming = 536,

    /// <summary>
    /// Code 543 is shared with the alias GetQuestComplete. Its Description is GetQuestCompleted,
    /// not its own name.
    /// </summary>
    [Description("GetQuestCompleted")]
    GetQuestCompleted = 543,

    [Description("GetSpeechChallengeSuccessLevel")]
    GetSpeechChallengeSuccessLevel = 544,

    [Description("IsGoreDisabled")]
    IsGoreDisabled = 547,

    [Description("IsSceneActionComplete")]
    IsSceneActionComplete = 550,

    [Description("GetSpellUsageNum")]
    GetSpellUsageNum = 552,

    [Description("GetActorsInHigh")]
    GetActorsInHigh = 554,

    [Description("HasLoaded3D")]
    HasLoaded3D = 555,

    [Description("HasKeyword")]
    HasKeyword = 560,

    /// <summary>
    /// Code 561 is shared with the alias GetIsReferenceLocationRefType.
    /// </summary>
    [Description("HasRefType")]
    HasRefType = 561,

    [Description("LocationHasKeyword")]
    LocationHasKeyword = 562,

    /// <summary>
    /// Code 563 is shared with the alias GetIsLocationRefType. LocationHasKeyword at 562, between
    /// the two, has no alias.
    /// </summary>
    [Description("LocationHasRefType")]
    LocationHasRefType = 563,

    [Description("GetIsEditorLocation")]
    GetIsEditorLocation = 565,

    /// <summary>
    /// Code 566 is shared with the alias GetIsIDPublic. GetIsEditorLocation at 565 and
    /// GetIsEditorLocationAlias at 567, on either side, have no alias.
    /// </summary>
    [Description("GetIsAliasRef")]
    GetIsAliasRef = 566,

    [Description("GetIsEditorLocationAlias")]
    GetIsEditorLocationAlias = 567,

    [Description("IsSprinting")]
    IsSprinting = 568,

    [Description("IsBlocking")]
    IsBlocking = 569,

    [Description("HasEquippedSpell")]
    HasEquippedSpell = 570,

    [Description("GetCurrentCastingType")]
    GetCurrentCastingType = 571,

    [Description("GetCurrentDeliveryType")]
    GetCurrentDeliveryType = 572,

    [Description("GetAttackState")]
    GetAttackState = 574,

    [Description("GetEventData")]
    GetEventData = 576,

    [Description("IsCloserToAThanB")]
    IsCloserToAThanB = 577,

    [Description("LevelMinusPCLevel")]
    LevelMinusPCLevel = 578,

    [Description("EditorLocationHasKeyword")]
    EditorLocationHasKeyword = 579,

    /// <summary>
    /// Code 580 is shared with the alias IsPlayerBleedingOut.
    /// </summary>
    [Description("IsBleedingOut")]
    IsBleedingOut = 580,

    [Description("GetRelativeAngle")]
    GetRelativeAngle = 584,

    [Description("GetMovementDirection")]
    GetMovementDirection = 589,

    [Description("IsInScene")]
    IsInScene = 590,

    [Description("GetRefTypeDeadCount")]
    GetRefTypeDeadCount = 591,

    [Description("GetRefTypeAliveCount")]
    GetRefTypeAliveCount = 592,

    [Description("GetIsFlying")]
    GetIsFlying = 594,

    [Description("IsCurrentSpell")]
    IsCurrentSpell = 595,

    [Description("SpellHasKeyword")]
    SpellHasKeyword = 596,

    [Description("GetEquippedItemType")]
    GetEquippedItemType = 597,

    [Description("GetLocationAliasCleared")]
    GetLocationAliasCleared = 598,

    [Description("GetLocationAliasRefTypeDeadCount")]
    GetLocationAliasRefTypeDeadCount = 600,

    [Description("GetLocationAliasRefTypeAliveCount")]
    GetLocationAliasRefTypeAliveCount = 601,

    [Description("IsWardState")]
    IsWardState = 602,

    [Description("IsInSameCurrentLocationAsRef")]
    IsInSameCurrentLocationAsRef = 603,

    /// <summary>
    /// Code 604 is shared with the alias IsEntityInSamePackageLocation.
    /// IsInSameCurrentLocationAsRef at 603, one line above, is a separate code with no alias, so
    /// mapping a name to its neighbour would read the wrong function.
    /// </summary>
    [Description("IsInSameCurrentLocationAsRefAlias")]
    IsInSameCurrentLocationAsRefAlias = 604,

    [Description("LocationAliasIsLocation")]
    LocationAliasIsLocation = 605,

    [Description("GetKeywordDataForLocation")]
    GetKeywordDataForLocation = 606,

    [Description("GetKeywordDataForAlias")]
    GetKeywordDataForAlias = 608,

    [Description("LocationAliasHasKeyword")]
    LocationAliasHasKeyword = 610,

    [Description("IsNullPackageData")]
    IsNullPackageData = 611,

    [Description("GetNumericPackageData")]
    GetNumericPackageData = 612,

    [Description("IsPlayerRadioOn")]
    IsPlayerRadioOn = 613,

    [Description("GetPlayerRadioFrequency")]
    GetPlayerRadioFrequency = 614,

    [Description("GetHighestRelationshipRank")]
    GetHighestRelationshipRank = 615,

    [Description("GetLowestRelationshipRank")]
    GetLowestRelationshipRank = 616,

    [Description("HasAssociationTypeAny")]
    HasAssociationTypeAny = 617,

    [Description("HasFamilyRelationshipAny")]
    HasFamilyRelationshipAny = 618,

    [Description("GetPathingTargetOffset")]
    GetPathingTargetOffset = 619,

    [Description("GetPathingTargetAngleOffset")]
    GetPathingTargetAngleOffset = 620,

    [Description("GetPathingTargetSpeed")]
    GetPathingTargetSpeed = 621,

    [Description("GetPathingTargetSpeedAngle")]
    GetPathingTargetSpeedAngle = 622,

    [Description("GetMovementSpeed")]
    GetMovementSpeed = 623,

    [Description("GetInContainer")]
    GetInContainer = 624,

    [Description("IsLocationLoaded")]
    IsLocationLoaded = 625,

    [Description("IsLocationAliasLoaded")]
    IsLocationAliasLoaded = 626,

    [Description("IsDualCasting")]
    IsDualCasting = 627,

    [Description("GetVMQuestVariable")]
    GetVMQuestVariable = 629,

    [Description("GetCombatAudioDetection")]
    GetCombatAudioDetection = 630,

    [Description("GetCombatVisualDetection")]
    GetCombatVisualDetection = 631,

    [Description("IsCasting")]
    IsCasting = 632,

    [Description("GetFlyingState")]
    GetFlyingState = 633,

    [Description("IsInFavorState")]
    IsInFavorState = 635,

    [Description("HasTwoHandedWeaponEquipped")]
    HasTwoHandedWeaponEquipped = 636,

    [Description("IsFurnitureExitType")]
    IsFurnitureExitType = 637,

    [Description("IsInFriendStatewithPlayer")]
    IsInFriendStatewithPlayer = 638,

    [Description("GetWithinDistance")]
    GetWithinDistance = 639,

    [Description("GetValuePercent")]
    GetValuePercent = 640,

    [Description("IsUnique")]
    IsUnique = 641,

    [Description("GetLastBumpDirection")]
    GetLastBumpDirection = 642,

    [Description("GetInfoChallangeSuccess")]
    GetInfoChallangeSuccess = 644,

    [Description("GetIsInjured")]
    GetIsInjured = 645,

    [Description("GetIsCrashLandRequest")]
    GetIsCrashLandRequest = 646,

    [Description("GetIsHastyLandRequest")]
    GetIsHastyLandRequest = 647,

    [Description("IsLinkedTo")]
    IsLinkedTo = 650,

    [Description("GetKeywordDataForCurrentLocation")]
    GetKeywordDataForCurrentLocation = 651,

    [Description("GetInSharedCrimeFaction")]
    GetInSharedCrimeFaction = 652,

    [Description("GetBribeSuccess")]
    GetBribeSuccess = 654,

    [Description("GetIntimidateSuccess")]
    GetIntimidateSuccess = 655,

    [Description("GetArrestedState")]
    GetArrestedState = 656,

    [Description("GetArrestingActor")]
    GetArrestingActor = 657,

    [Description("HasVMScript")]
    HasVMScript = 659,

    [Description("GetVMScriptVariable")]
    GetVMScriptVariable = 660,

    [Description("GetWorkshopResourceDamage")]
    GetWorkshopResourceDamage = 661,

    [Description("HasValidRumorTopic")]
    HasValidRumorTopic = 664,

    [Description("IsAttacking")]
    IsAttacking = 672,

    [Description("IsPowerAttacking")]
    IsPowerAttacking = 673,

    [Description("IsLastHostileActor")]
    IsLastHostileActor = 674,

    [Description("GetGraphVariableInt")]
    GetGraphVariableInt = 675,

    [Description("ShouldAttackKill")]
    ShouldAttackKill = 678,

    [Description("GetActivationHeight")]
    GetActivationHeight = 680,

    /// <summary>
    /// Code 682 carries two aliases, HasItemWithKeyword and IsEquipped, both with the Description
    /// WornHasKeyword, so three names compare equal here.
    /// </summary>
    [Description("WornHasKeyword")]
    WornHasKeyword = 682,

    [Description("GetPathingCurrentSpeed")]
    GetPathingCurrentSpeed = 683,

    [Description("GetPathingCurrentSpeedAngle")]
    GetPathingCurrentSpeedAngle = 684,

    [Description("GetWorkshopObjectCount")]
    GetWorkshopObjectCount = 691,

    [Description("GetStrongestEnemyHasKeyword")]
    GetStrongestEnemyHasKeyword = 692,

    [Description("EPMagic_SpellHasKeyword")]
    EPMagic_SpellHasKeyword = 693,

    [Description("GetNoBleedoutRecovery")]
    GetNoBleedoutRecovery = 694,

    [Description("EPMagic_SpellHasSkill")]
    EPMagic_SpellHasSkill = 696,

    [Description("IsAttackType")]
    IsAttackType = 697,

    [Description("IsAllowedToFly")]
    IsAllowedToFly = 698,

    [Description("HasMagicEffectKeyword")]
    HasMagicEffectKeyword = 699,

    [Description("IsCommandedActor")]
    IsCommandedActor = 700,

    [Description("IsStaggered")]
    IsStaggered = 701,

    [Description("IsRecoiling")]
    IsRecoiling = 702,

    [Description("HasScopeWeaponEquipped")]
    HasScopeWeaponEquipped = 703,

    [Description("IsPathing")]
    IsPathing = 704,

    [Description("GetShouldHelp")]
    GetShouldHelp = 705,

    [Description("HasBoundWeaponEquipped")]
    HasBoundWeaponEquipped = 706,

    [Description("GetCombatTargetHasKeyword")]
    GetCombatTargetHasKeyword = 707,

    [Description("GetCombatGroupMemberCount")]
    GetCombatGroupMemberCount = 709,

    [Description("IsIgnoringCombat")]
    IsIgnoringCombat = 710,

    [Description("GetLightLevel")]
    GetLightLevel = 711,

    [Description("SpellHasCastingPerk")]
    SpellHasCastingPerk = 713,

    [Description("IsBeingRidden")]
    IsBeingRidden = 714,

    [Description("IsUndead")]
    IsUndead = 715,

    [Description("GetRealHoursPassed")]
    GetRealHoursPassed = 716,

    [Description("IsUnlockedDoor")]
    IsUnlockedDoor = 718,

    [Description("IsHostileToActor")]
    IsHostileToActor = 719,

    [Description("GetTargetHeight")]
    GetTargetHeight = 720,

    [Description("IsPoison")]
    IsPoison = 721,

    /// <summary>
    /// Code 722 is shared with the alias GetItemCountWithKeyword.
    /// </summary>
    [Description("WornApparelHasKeywordCount")]
    WornApparelHasKeywordCount = 722,

    [Description("GetItemHealthPercent")]
    GetItemHealthPercent = 723,

    [Description("EffectWasDualCast")]
    EffectWasDualCast = 724,

    [Description("GetKnockStateEnum")]
    GetKnockStateEnum = 725,

    /// <summary>
    /// Code 726 is shared with the alias GetRefTypeAlive. Exists at 414 is a different code with no
    /// alias.
    /// </summary>
    [Description("DoesNotExist")]
    DoesNotExist = 726,

    [Description("GetPlayerWalkAwayFromDialogueScene")]
    GetPlayerWalkAwayFromDialogueScene = 728,

    [Description("GetActorStance")]
    GetActorStance = 729,

    /// <summary>
    /// Code 730 is shared with the alias IsInTeam.
    /// </summary>
    [Description("HasAnyMutatedTeammates")]
    HasAnyMutatedTeammates = 730,

    [Description("CanProduceForWorkshop")]
    CanProduceForWorkshop = 734,

    [Description("CanFlyHere")]
    CanFlyHere = 735,

    [Description("EPIsDamageType")]
    EPIsDamageType = 736,

    [Description("GetCurrentWeatherHasKeyword")]
    GetCurrentWeatherHasKeyword = 737,

    [Description("GetActorGunState")]
    GetActorGunState = 738,

    [Description("GetVoiceLineLength")]
    GetVoiceLineLength = 739,

    [Description("ObjectTemplateItem_HasKeyword")]
    ObjectTemplateItem_HasKeyword = 741,

    [Description("ObjectTemplateItem_HasUniqueKeyword")]
    ObjectTemplateItem_HasUniqueKeyword = 742,

    [Description("ObjectTemplateItem_GetLevel")]
    ObjectTemplateItem_GetLevel = 743,

    [Description("MovementIdleMatches")]
    MovementIdleMatches = 744,

    [Description("GetActionData")]
    GetActionData = 745,

    [Description("GetActionDataShort")]
    GetActionDataShort = 746,

    [Description("GetActionDataByte")]
    GetActionDataByte = 747,

    [Description("GetActionDataFlag")]
    GetActionDataFlag = 748,

    [Description("ModdedItemHasKeyword")]
    ModdedItemHasKeyword = 749,

    [Description("GetAngryWithPlayer")]
    GetAngryWithPlayer = 750,

    [Description("IsCameraUnderWater")]
    IsCameraUnderWater = 751,

    [Description("IsActorRefOwner")]
    IsActorRefOwner = 753,

    [Description("HasActorRefOwner")]
    HasActorRefOwner = 754,

    [Description("GetLoadedAmmoCount")]
    GetLoadedAmmoCount = 756,

    /// <summary>
    /// The nine IsTimeSpan members take the consecutive explicit codes 757 to 765. Each has one
    /// alias further down, in the same order: GetWeekday is 757, GetHoliday 758, IsDST 759, and so
    /// on up to CurrentTimeIsInFame at 765.
    /// </summary>
    [Description("IsTimeSpanSunrise")]
    IsTimeSpanSunrise = 757,

    [Description("IsTimeSpanMorning")]
    IsTimeSpanMorning = 758,

    [Description("IsTimeSpanAfternoon")]
    IsTimeSpanAfternoon = 759,

    [Description("IsTimeSpanEvening")]
    IsTimeSpanEvening = 760,

    [Description("IsTimeSpanSunset")]
    IsTimeSpanSunset = 761,

    [Description("IsTimeSpanNight")]
    IsTimeSpanNight = 762,

    [Description("IsTimeSpanMidnight")]
    IsTimeSpanMidnight = 763,

    [Description("IsTimeSpanAnyDay")]
    IsTimeSpanAnyDay = 764,

    /// <summary>
    /// Code 765 ends the run of time-span codes that carry aliases. CurrentFurnitureHasKeyword at
    /// 766 has none.
    /// </summary>
    [Description("IsTimeSpanAnyNight")]
    IsTimeSpanAnyNight = 765,

    [Description("CurrentFurnitureHasKeyword")]
    CurrentFurnitureHasKeyword = 766,

    [Description("GetWeaponEquipIndex")]
    GetWeaponEquipIndex = 767,

    [Description("IsOverEncumbered")]
    IsOverEncumbered = 769,

    [Description("IsPackageRequestingBlockedIdles")]
    IsPackageRequestingBlockedIdles = 770,

    [Description("GetActionDataInt")]
    GetActionDataInt = 771,

    [Description("GetVATSRightMinusLeftAreaFree")]
    GetVATSRightMinusLeftAreaFree = 772,

    [Description("GetInIronSights")]
    GetInIronSights = 773,

    [Description("GetActorStaggerDirection")]
    GetActorStaggerDirection = 774,

    [Description("GetActorStaggerMagnitude")]
    GetActorStaggerMagnitude = 775,

    [Description("WornCoversBipedSlot")]
    WornCoversBipedSlot = 776,

    [Description("GetInventoryValue")]
    GetInventoryValue = 777,

    [Description("IsPlayerInConversation")]
    IsPlayerInConversation = 778,

    [Description("IsInDialogueCamera")]
    IsInDialogueCamera = 779,

    [Description("IsMyDialogueTargetPlayer")]
    IsMyDialogueTargetPlayer = 780,

    [Description("IsMyDialogueTargetActor")]
    IsMyDialogueTargetActor = 781,

    [Description("GetMyDialogueTargetDistance")]
    GetMyDialogueTargetDistance = 782,

    [Description("IsSeatOccupied")]
    IsSeatOccupied = 783,

    [Description("IsPlayerRiding")]
    IsPlayerRiding = 784,

    [Description("IsTryingEventCamera")]
    IsTryingEventCamera = 785,

    [Description("UseLeftSideCamera")]
    UseLeftSideCamera = 786,

    [Description("GetNoteType")]
    GetNoteType = 787,

    [Description("LocationHasPlayerOwnedWorkshop")]
    LocationHasPlayerOwnedWorkshop = 788,

    [Description("IsStartingAction")]
    IsStartingAction = 789,

    [Description("IsMidAction")]
    IsMidAction = 790,

    [Description("IsWeaponChargeAttack")]
    IsWeaponChargeAttack = 791,

    [Description("IsInWorkshopMode")]
    IsInWorkshopMode = 792,

    [Description("IsWeaponChargingHoldAttack")]
    IsWeaponChargingHoldAttack = 793,

    [Description("IsEncounterAbovePlayerLevel")]
    IsEncounterAbovePlayerLevel = 794,

    [Description("IsMeleeAttacking")]
    IsMeleeAttacking = 795,

    [Description("GetVATSQueuedTargetsUnique")]
    GetVATSQueuedTargetsUnique = 796,

    /// <summary>
    /// Code 797 is shared with the alias GetCurrentLocationAndConsiderParent.
    /// </summary>
    [Description("GetCurrentLocationCleared")]
    GetCurrentLocationCleared = 797,

    [Description("IsPowered")]
    IsPowered = 798,

    [Description("GetTransmitterDistance")]
    GetTransmitterDistance = 799,

    [Description("GetCameraPlayback")]
    GetCameraPlayback = 800,

    [Description("IsInWater")]
    IsInWater = 801,

    [Description("GetWithinActivateDistance")]
    GetWithinActivateDistance = 802,

    [Description("IsUnderWater")]
    IsUnderWater = 803,

    [Description("IsInSameSpace")]
    IsInSameSpace = 804,

    [Description("LocationAllowsReset")]
    LocationAllowsReset = 805,

    [Description("GetVATSBackRightAreaFree")]
    GetVATSBackRightAreaFree = 806,

    [Description("GetVATSBackLeftAreaFree")]
    GetVATSBackLeftAreaFree = 807,

    [Description("GetVATSBackRightTargetVisible")]
    GetVATSBackRightTargetVisible = 808,

    [Description("GetVATSBackLeftTargetVisible")]
    GetVATSBackLeftTargetVisible = 809,

    [Description("GetVATSTargetLimbVisible")]
    GetVATSTargetLimbVisible = 810,

    [Description("IsPlayerListening")]
    IsPlayerListening = 811,

    [Description("GetPathingRequestedQuickTurn")]
    GetPathingRequestedQuickTurn = 812,

    [Description("EPIsCalculatingBaseDamage")]
    EPIsCalculatingBaseDamage = 813,

    [Description("GetReanimating")]
    GetReanimating = 814,

    /// <summary>
    /// GetReanimating is 814 and this is 817, so 815 and 816 are unnamed.
    /// </summary>
    [Description("IsInRobotWorkbench")]
    IsInRobotWorkbench = 817,

    /// <summary>
    /// Code 818 is the last member in the stretch where every member has an explicit value. Below
    /// it, members without a value get their code from their position.
    /// </summary>
    [Description("IsActorsTurfActive")]
    IsActorsTurfActive = 818,

     /// <summary>
     /// Codes 819 to 827 have no member before this 828, and 829 to 831 have none before the next
     /// explicit value, 832.
     /// </summary>
     [Description("GetIsPlayer")]
     GetIsPlayer = 828,

     /// <summary>
     /// Code 832 is explicit, and the next five members take 833 to 837 from their position. Code
     /// 832 is shared with the alias GetStagePublic.
     /// </summary>
     [Description("GetStageUniqueQuest")]
     GetStageUniqueQuest = 832,

     /// <summary>
     /// This member has no value, so it is 832 + 1 = 833. It shares 833 with the alias
     /// GetStageDonePublic. A member inserted above it would push it to 834.
     /// </summary>
     [Description("GetStageDoneUniqueQuest")]
     GetStageDoneUniqueQuest,

     /// <summary>
     /// This member is implicitly 834 and shares that code with the alias GetVMQuestVariablePublic.
     /// </summary>
     [Description("GetVMQuestVariableUnique")]
     GetVMQuestVariableUnique,

     [Description("IsWorkshopOwner")]
     IsWorkshopOwner,

     [Description("IsWorkshopClaimant")]
     IsWorkshopClaimant,

     /// <summary>
     /// This member is implicitly 837, which leaves 838 unnamed before the explicit 839. Adding two
     /// members anywhere in this run would make this one 839, and the compiler would accept it
     /// silently as a second name for IsMemberOfAPlayerTeam.
     /// </summary>
     [Description("IsActivePlayer")]
     IsActivePlayer,

     /// <summary>
     /// The explicit 839 restarts counting whatever comes above it, so the run below keeps its
     /// codes even if the run above changes. Code 839 is shared with the alias IsOnTeam.
     /// </summary>
     [Description("IsMemberOfAPlayerTeam")]
     IsMemberOfAPlayerTeam = 839,

     [Description("IsWaterConsumeSpell")]
     IsWaterConsumeSpell,

     /// <summary>
     /// Code 841 is counted from 839 (IsWaterConsumeSpell is 840) and is shared with the alias
     /// HasWaterContactSpell.
     /// </summary>
     [Description("IsWaterContactSpell")]
     IsWaterContactSpell,

     [Description("IsPlayerInFriendlyWorkshop")]
     IsPlayerInFriendlyWorkshop,

     [Description("GetJunkItemCount")]
     GetJunkItemCount,

     [Description("GetIsCurrentLocationExact")]
     GetIsCurrentLocationExact,

     /// <summary>
     /// Code 845 is counted from 839 and is shared with the alias IsCellLoaded.
     /// </summary>
     [Description("GetIsEditorLocationExact")]
     GetIsEditorLocationExact,

     /// <summary>
     /// This is 846, the last member of the run that starts at 839. Codes 847 and 848 are unnamed
     /// because the next member is pinned to 849.
     /// </summary>
     [Description("GetActorValueForCurrentLocation")]
     GetActorValueForCurrentLocation,

     /// <summary>
     /// Code 849 is explicit and shared with the alias IsInRegion. Removing the value would make
     /// this member 847 and shift all seventeen members of its run by two.
     /// </summary>
     [Description("GetIsInRegion")]
     GetIsInRegion = 849,

     [Description("GetInAcousticSpace")]
     GetInAcousticSpace,

     [Description("IsPowerArmorOwner")]
     IsPowerArmorOwner,

     [Description("GetCurrency")]
     GetCurrency,

     [Description("HasLearnedRecipe")]
     HasLearnedRecipe,

     /// <summary>
     /// Counting from 849 gives 854 here, shared with the alias HasMagicEffectPublic.
     /// </summary>
     [Description("HasActiveMagicEffect")]
     HasActiveMagicEffect,

     [Description("HasBeenSearched")]
     HasBeenSearched,

     /// <summary>
     /// Code 856, counted from 849, is shared with the alias GetQuestRunningPublic.
     /// </summary>
     [Description("GetQuestRunningUnique")]
     GetQuestRunningUnique,

     [Description("GetNumTimesCompletedQuest")]
     GetNumTimesCompletedQuest,

     [Description("WorkshopOwnerHasPerk")]
     WorkshopOwnerHasPerk,

     /// <summary>
     /// Code 859, counted from 849, is shared with the alias EntitlementOwned.
     /// </summary>
     [Description("HasEntitlement")]
     HasEntitlement,

     [Description("IsQuickplayer")]
     IsQuickplayer,

     [Description("IsVisitor")]
     IsVisitor,

     [Description("IsInWorkshop")]
     IsInWorkshop,

     [Description("IsInWorkshopOwned")]
     IsInWorkshopOwned,

     [Description("IsJunkItem")]
     IsJunkItem,

     /// <summary>
     /// This is 865, the end of the run from 849. Code 866 is unnamed because the next member is
     /// pinned to 867.
     /// </summary>
     [Description("IsInWeather")]
     IsInWeather,

     /// <summary>
     /// The explicit 867 starts a run that reaches 882 at CHAL_DoesTargetWeaponHaveKeyword.
     /// </summary>
     [Description("GetQuickplayModeLoadingInto")]
     GetQuickplayModeLoadingInto = 867,

     [Description("IsInitiatingFastTravel")]
     IsInitiatingFastTravel,

     [Description("GetQuickplayKeywordLoadingInto")]
     GetQuickplayKeywordLoadingInto,

     [Description("GetNumActiveEffectsWithKeyword")]
     GetNumActiveEffectsWithKeyword,

     /// <summary>
     /// Code 871, counted from 867, is shared with the alias GetSpellCountWithKeyword.
     /// </summary>
     [Description("GetNumActiveSpellsWithKeyword")]
     GetNumActiveSpellsWithKeyword,

     /// <summary>
     /// This is 872. Enum.Parse matches names exactly and is case-sensitive by default, so only the
     /// text as spelled here, in the name and in the Description alike, finds this code.
     /// </summary>
     [Description("GatLastHitHealthDamageAmount")]
     GatLastHitHealthDamageAmount,

     [Description("GatLastHitTotalDamageAmount")]
     GatLastHitTotalDamageAmount,

     [Description("GatLastHitDamageSourceType")]
     GatLastHitDamageSourceType,

     /// <summary>
     /// Code 875, counted from 867, is shared with the alias EvaluateConditionCollection.
     /// </summary>
     [Description("IsTrueForConditionForm")]
     IsTrueForConditionForm,

     [Description("IsActiveQuest")]
     IsActiveQuest,

     [Description("IsFullHealth")]
     IsFullHealth,

     [Description("CHAL_IsTargetWeaponMelee")]
     CHAL_IsTargetWeaponMelee,

     [Description("CHAL_IsTargetWeaponRanged")]
     CHAL_IsTargetWeaponRanged,

     [Description("CHAL_IsTargetWeaponThrown")]
     CHAL_IsTargetWeaponThrown,

     [Description("CHAL_GetTargetWeaponDamageType")]
     CHAL_GetTargetWeaponDamageType,

     /// <summary>
     /// This is 882, the last of the run from 867. Code 883 is unnamed because the next member is
     /// pinned to 884.
     /// </summary>
     [Description("CHAL_DoesTargetWeaponHaveKeyword")]
     CHAL_DoesTargetWeaponHaveKeyword,

     /// <summary>
     /// The explicit 884 starts the longest run in this type: 28 members, 884 to 911. Code 884 is
     /// shared with the alias GetItemCraftedCount.
     /// </summary>
     [Description("CHAL_IsTargetWorkshopRecipeInCategory")]
     CHAL_IsTargetWorkshopRecipeInCategory = 884,

     [Description("GetLastFallDamage")]
     GetLastFallDamage,

     /// <summary>
     /// Code 886 is shared with the alias GetIsTeamCamp. Inserting a member above this line would
     /// move it and every member after it in the run.
     /// </summary>
     [Description("IsPlayerInCamp")]
     IsPlayerInCamp,

     [Description("GetLastHitLethal")]
     GetLastHitLethal,

     [Description("IsPlayerTeammate")]
     IsPlayerTeammate,

     [Description("IsPlayerCombatOpponent")]
     IsPlayerCombatOpponent,

     [Description("HasPerkCardEquipped")]
     HasPerkCardEquipped,

     [Description("HasPerkCardFromListEquipped")]
     HasPerkCardFromListEquipped,

     [Description("GetLastCompletedCheckpointStage")]
     GetLastCompletedCheckpointStage,

     [Description("IsPreviousMeleeAttackEvent")]
     IsPreviousMeleeAttackEvent,

     /// <summary>
     /// Code 894, counted from 884, is shared with the alias GetStageDoneLocal.
     /// </summary>
     [Description("HasCompletedCheckpointStage")]
     HasCompletedCheckpointStage,

     [Description("DoesRecipeContainObject")]
     DoesRecipeContainObject,

     [Description("IsDailyCooldownExpired")]
     IsDailyCooldownExpired,

     /// <summary>
     /// Counting from 884, this member is 897.
     /// </summary>
     [Description("GetRandomUInt")]
     GetRandomUInt,

     [Description("GetWorldType")]
     GetWorldType,

     [Description("IsEngagedInPvP")]
     IsEngagedInPvP,

     [Description("IsAggresive")]
     IsAggresive,

     [Description("IsInWorkshopPublic")]
     IsInWorkshopPublic,

     /// <summary>
     /// Code 902, counted from 884, is shared with the alias GetCampByActor.
     /// </summary>
     [Description("IsPlayerInCampOwned")]
     IsPlayerInCampOwned,

     /// <summary>
     /// Code 903, counted from 884, is shared with the alias GetOwned.
     /// </summary>
     [Description("IsPlayerInCampTeam")]
     IsPlayerInCampTeam,

     /// <summary>
     /// Code 904, counted from 884, is shared with the alias GetIsCraftedRecipe.
     /// </summary>
     [Description("CHAL_IsTargetWorkshopRecipe")]
     CHAL_IsTargetWorkshopRecipe,

     [Description("DoesModApplyKeyword")]
     DoesModApplyKeyword,

     [Description("HasCompletedChallenge")]
     HasCompletedChallenge,

     [Description("GetNumElementsInRefCollection")]
     GetNumElementsInRefCollection,

     [Description("IsTeamLeader")]
     IsTeamLeader,

     [Description("ActorPackageHasRandomConversationsFlagOn")]
     ActorPackageHasRandomConversationsFlagOn,

     [Description("IsInInstancedLocation")]
     IsInInstancedLocation,

     /// <summary>
     /// This is 911, the end of the run from 884. Codes 912 and 913 are unnamed because the next
     /// member is pinned to 914.
     /// </summary>
     [Description("IsInstanceOwner")]
     IsInstanceOwner,

     /// <summary>
     /// The explicit 914 starts a run through 926.
     /// </summary>
     [Description("IsQuestTracked")]
     IsQuestTracked = 914,

     [Description("IsPlayerFO1Member")]
     IsPlayerFO1Member,

     /// <summary>
     /// Code 916, counted from 914, is shared with the alias IsServerOverEWSBudget.
     /// </summary>
     [Description("IsServerOverEWSActorBudget")]
     IsServerOverEWSActorBudget,

     /// <summary>
     /// Code 917, counted from 914, is shared with the alias GetQuestStageDone.
     /// </summary>
     [Description("GetStageDonePlayerInstance")]
     GetStageDonePlayerInstance,

     [Description("IsAuthoritativeOverMovement")]
     IsAuthoritativeOverMovement,

     [Description("IsWeaponMinChargeTimeElapsed")]
     IsWeaponMinChargeTimeElapsed,

     [Description("IsOccupiedFurnitureRef")]
     IsOccupiedFurnitureRef,

     [Description("IsOccupiedFurnitureObj")]
     IsOccupiedFurnitureObj,

     [Description("GetTeammateBondScore")]
     GetTeammateBondScore,

     [Description("GetTeamType")]
     GetTeamType,

     [Description("GetNumPlayersInSameInterior")]
     GetNumPlayersInSameInterior,

     [Description("GetQuestFormType")]
     GetQuestFormType,

     /// <summary>
     /// This is 926, the highest code of the run from 914. Nothing between 927 and 4999 has a
     /// member.
     /// </summary>
     [Description("GetPlayerSeasonRank")]
     GetPlayerSeasonRank,

    /// <summary>
    /// The explicit 5000 starts a run of six members, 5000 to 5005, all unrelated to the 900s run
    /// above.
    /// </summary>
    [Description("IsInAirOrFloating")]
    IsInAirOrFloating = 5000,

    [Description("GetIsForm")]
    GetIsForm,

    [Description("GetIsInDailyOps")]
    GetIsInDailyOps,

    [Description("GetRadsHealthPercentage")]
    GetRadsHealthPercentage,

    [Description("PlayerHasQuest")]
    PlayerHasQuest,

    /// <summary>
    /// This is 5005, the last of the 5000 run. Codes 5006 to 5999 are unnamed.
    /// </summary>
    [Description("IsBackpackVisible")]
    IsBackpackVisible,

    /// <summary>
    /// Code 6000 is the only member between 5005 and 8000.
    /// </summary>
    [Description("GetSecondsSinceLastAttack")]
    GetSecondsSinceLastAttack = 6000,

    /// <summary>
    /// The explicit 8000 starts a run of three members, 8000 to 8002.
    /// </summary>
    [Description("IsDailyContentAvailable")]
    IsDailyContentAvailable = 8000,

    [Description("StartDailyContent")]
    StartDailyContent,

    [Description("GetRemainingQuestTimeSeconds")]
    GetRemainingQuestTimeSeconds,

    /// <summary>
    /// The explicit 9000 starts a run of six members, 9000 to 9005.
    /// </summary>
    [Description("RemoveAchievement")]
    RemoveAchievement = 9000,

    [Description("IsPlayerInShelterOwned")]
    IsPlayerInShelterOwned,

    [Description("IsPlayerInShelter")]
    IsPlayerInShelter,

    [Description("IsInShelterLocation")]
    IsInShelterLocation,

    [Description("StopAllPublicEvents")]
    StopAllPublicEvents,

    /// <summary>
    /// This is 9005, the last of the 9000 run. Nothing between 9006 and 9999 has a member.
    /// </summary>
    [Description("IsFalloutWorlds")]
    IsFalloutWorlds,

    /// <summary>
    /// The explicit 10000 starts a run of thirteen members, 10000 to 10012.
    /// </summary>
    [Description("IsChallengeTypeDaily")]
    IsChallengeTypeDaily = 10000,

    [Description("IsChallengeTypeWeekly")]
    IsChallengeTypeWeekly,

    [Description("IsChallengeTypeLifetime")]
    IsChallengeTypeLifetime,

    [Description("IsStealthed")]
    IsStealthed,

    [Description("HasExpeditionInProgress")]
    HasExpeditionInProgress,

    [Description("IsExpeditionInProgress")]
    IsExpeditionInProgress,

    [Description("AbandonExpedition")]
    AbandonExpedition,

    [Description("StartExpedition")]
    StartExpedition,

    /// <summary>
    /// Counting from 10000 gives 10008. The name and the Description use this same spelling, which
    /// Enum.Parse must match exactly.
    /// </summary>
    [Description("GetExpeditionsInstanceNumOptbjectivesCompleted")]
    GetExpeditionsInstanceNumOptbjectivesCompleted,

    [Description("ResetExpedition")]
    ResetExpedition,

    [Description("StartNewExpedition")]
    StartNewExpedition,
    
    [Description("ResumeExpedition")]
    ResumeExpedition,
    
    /// <summary>
    /// This is 10012, the highest code of the run from 10000.
    /// </summary>
    [Description("JoinExpedition")]
    JoinExpedition,

    /// <summary>
    /// This stands alone at 12000, the highest known code in the enum, so no member lies between 10013
    /// and 11999. A member added after it without a value would be 12001, and the comma before it
    /// must be added when appending.
    /// </summary>
    [Description("IsFOWPersonalEWSEnabled")]
    IsFOWPersonalEWSEnabled = 12000,

    // Other names the server's condition code uses for the functions above. Each is an alias of
    // the code it names, and its Description gives that function's own name.

    [Description("GetValue")]
    GetActorValue = GetValue,

    /// <summary>
    /// This alias names the member GetDead, not the number 46, so it follows GetDead if that
    /// member's value changes. Its Description repeats GetDead.
    /// </summary>
    [Description("GetDead")]
    GetIsDead = GetDead,

    /// <summary>
    /// This is a third name for 46. Enum.GetNames lists GetDead, GetIsDead and IsDead separately.
    /// </summary>
    [Description("GetDead")]
    IsDead = GetDead,

    /// <summary>
    /// Its value is 58, taken from GetStageCurrentInstance.
    /// </summary>
    [Description("GetStageCurrentInstance")]
    GetStage = GetStageCurrentInstance,

    /// <summary>
    /// Its value is 59, taken from GetStageDoneCurrentInstance.
    /// </summary>
    [Description("GetStageDoneCurrentInstance")]
    GetStageDone = GetStageDoneCurrentInstance,

    /// <summary>
    /// Its value is 70, taken from GetIsSex.
    /// </summary>
    [Description("GetIsSex")]
    GetSex = GetIsSex,

    /// <summary>
    /// Its value is 250, taken from GetLocationCleared.
    /// </summary>
    [Description("GetLocationCleared")]
    GetLocAlreadyCleared = GetLocationCleared,

    /// <summary>
    /// Its value is 289, taken from IsInCombat.
    /// </summary>
    [Description("IsInCombat")]
    GetInCombat = IsInCombat,

    [Description("GetOpenState")]
    Eval_GetOpenState = GetOpenState,

    [Description("IsInInterior")]
    IsCellInteriorAndConsiderParent = IsInInterior,

    /// <summary>
    /// Its value is 362, taken from HasLinkedRef.
    /// </summary>
    [Description("HasLinkedRef")]
    GetLinkedRef = HasLinkedRef,

    [Description("GetHealthPercentage")]
    GetHealthPercent = GetHealthPercentage,

    [Description("GetInCurrentLocationFormList")]
    GetInCurrentLocFormList = GetInCurrentLocationFormList,

    [Description("GetQuestCompleted")]
    GetQuestComplete = GetQuestCompleted,

    [Description("HasRefType")]
    GetIsReferenceLocationRefType = HasRefType,

    [Description("LocationHasRefType")]
    GetIsLocationRefType = LocationHasRefType,

    [Description("GetIsAliasRef")]
    GetIsIDPublic = GetIsAliasRef,

    [Description("IsBleedingOut")]
    IsPlayerBleedingOut = IsBleedingOut,

    [Description("IsInSameCurrentLocationAsRefAlias")]
    IsEntityInSamePackageLocation = IsInSameCurrentLocationAsRefAlias,

    [Description("WornHasKeyword")]
    HasItemWithKeyword = WornHasKeyword,

    /// <summary>
    /// IsEquipped and HasItemWithKeyword both resolve to 682, so the two compare equal to each
    /// other as well as to WornHasKeyword.
    /// </summary>
    [Description("WornHasKeyword")]
    IsEquipped = WornHasKeyword,

    [Description("WornApparelHasKeywordCount")]
    GetItemCountWithKeyword = WornApparelHasKeywordCount,

    [Description("DoesNotExist")]
    GetRefTypeAlive = DoesNotExist,

    [Description("HasAnyMutatedTeammates")]
    IsInTeam = HasAnyMutatedTeammates,

    /// <summary>
    /// These nine aliases each point to the member of the same rank in the IsTimeSpan run, so
    /// GetWeekday is 757 and CurrentTimeIsInFame is 765.
    /// </summary>
    [Description("IsTimeSpanSunrise")]
    GetWeekday = IsTimeSpanSunrise,

    [Description("IsTimeSpanMorning")]
    GetHoliday = IsTimeSpanMorning,

    [Description("IsTimeSpanAfternoon")]
    IsDST = IsTimeSpanAfternoon,

    [Description("IsTimeSpanEvening")]
    GetNoHoliday = IsTimeSpanEvening,

    [Description("IsTimeSpanSunset")]
    IsPaydayAndOpen = IsTimeSpanSunset,

    [Description("IsTimeSpanNight")]
    IsPaydayAndFirstOpen = IsTimeSpanNight,

    [Description("IsTimeSpanMidnight")]
    IsPaydayAndClosed = IsTimeSpanMidnight,

    [Description("IsTimeSpanAnyDay")]
    CurrentTimeIsInPeriod = IsTimeSpanAnyDay,

    [Description("IsTimeSpanAnyNight")]
    CurrentTimeIsInFame = IsTimeSpanAnyNight,

    [Description("GetCurrentLocationCleared")]
    GetCurrentLocationAndConsiderParent = GetCurrentLocationCleared,

    /// <summary>
    /// GetStageUniqueQuest has an explicit 832, but the next two aliases point to members numbered
    /// by position, so they move with those members if the run from 832 changes.
    /// </summary>
    [Description("GetStageUniqueQuest")]
    GetStagePublic = GetStageUniqueQuest,

    /// <summary>
    /// Its value is 833, reached by counting from 832 rather than written out.
    /// </summary>
    [Description("GetStageDoneUniqueQuest")]
    GetStageDonePublic = GetStageDoneUniqueQuest,

    [Description("GetVMQuestVariableUnique")]
    GetVMQuestVariablePublic = GetVMQuestVariableUnique,

    /// <summary>
    /// Its value is 839, the explicit value of IsMemberOfAPlayerTeam.
    /// </summary>
    [Description("IsMemberOfAPlayerTeam")]
    IsOnTeam = IsMemberOfAPlayerTeam,

    [Description("IsWaterContactSpell")]
    HasWaterContactSpell = IsWaterContactSpell,

    /// <summary>
    /// Its value is 845, counted from 839 through GetIsEditorLocationExact.
    /// </summary>
    [Description("GetIsEditorLocationExact")]
    IsCellLoaded = GetIsEditorLocationExact,

    [Description("GetIsInRegion")]
    IsInRegion = GetIsInRegion,

    [Description("HasActiveMagicEffect")]
    HasMagicEffectPublic = HasActiveMagicEffect,

    [Description("GetQuestRunningUnique")]
    GetQuestRunningPublic = GetQuestRunningUnique,

    [Description("HasEntitlement")]
    EntitlementOwned = HasEntitlement,

    [Description("GetNumActiveSpellsWithKeyword")]
    GetSpellCountWithKeyword = GetNumActiveSpellsWithKeyword,

    [Description("IsTrueForConditionForm")]
    EvaluateConditionCollection = IsTrueForConditionForm,

    /// <summary>
    /// Its value is 904, counted from 884 through CHAL_IsTargetWorkshopRecipe.
    /// </summary>
    [Description("CHAL_IsTargetWorkshopRecipe")]
    GetIsCraftedRecipe = CHAL_IsTargetWorkshopRecipe,

    /// <summary>
    /// Its value is 884, the explicit start of that run.
    /// </summary>
    [Description("CHAL_IsTargetWorkshopRecipeInCategory")]
    GetItemCraftedCount = CHAL_IsTargetWorkshopRecipeInCategory,

    [Description("HasCompletedCheckpointStage")]
    GetStageDoneLocal = HasCompletedCheckpointStage,

    [Description("IsServerOverEWSActorBudget")]
    IsServerOverEWSBudget = IsServerOverEWSActorBudget,

    [Description("IsPlayerInCamp")]
    GetIsTeamCamp = IsPlayerInCamp,

    /// <summary>
    /// Its value is 902, counted from 884.
    /// </summary>
    [Description("IsPlayerInCampOwned")]
    GetCampByActor = IsPlayerInCampOwned,

    [Description("IsPlayerInCampTeam")]
    GetOwned = IsPlayerInCampTeam,

    /// <summary>
    /// Its value is 917. A new member placed after this line without a value would get 918 and
    /// silently become a second name for IsAuthoritativeOverMovement, so any addition here needs an
    /// explicit value.
    /// </summary>
    [Description("GetStageDonePlayerInstance")]
    GetQuestStageDone = GetStageDonePlayerInstance,

    // Functions the server's condition code names whose stored code is not known. They sit at
    // 0x10000 and above, past every 16-bit code a record stores, so no record reads as one of
    // them, and none of them is a real code.
    [Description("GetQuestRepeatCount")]
    GetQuestRepeatCount = 0x10000,

    /// <summary>
    /// Counting from 0x10000 (65536) gives 65537 here. GetTeamAlive is 65538, IsClientConnected
    /// 65539 and IsPlayerAiming 65540.
    /// </summary>
    [Description("GetReferenceHasKeyword")]
    GetReferenceHasKeyword,

    [Description("GetTeamAlive")]
    GetTeamAlive,

    [Description("IsClientConnected")]
    IsClientConnected,

    [Description("IsPlayerAiming")]
    IsPlayerAiming,

    /// <summary>
    /// This is 65541, the highest value in the type and far below uint.MaxValue. It has no trailing
    /// comma, so appending a member means adding one here, and a member appended without a value
    /// would be 65542.
    /// </summary>
    [Description("IsSameLocation")]
    IsSameLocation
}
