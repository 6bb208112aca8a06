/*
 * Abstract mission base that adds no members to VaultMissionBase.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer;

public abstract class V94MissionBase : VaultMissionBase;
