/*
 * Carries one placement request's target, base form and three placement flags as an immutable
 * value.
 */
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Source;

internal readonly record struct PapyrusPlacementRequest(uint Target, uint BaseForm,
    bool ForcePersist, bool InitiallyDisabled, bool DeleteWhenAble);
