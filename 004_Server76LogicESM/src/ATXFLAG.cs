/*
 * Names 18 single bits, bit 0 through bit 17, of a 64-bit flag word. There is no zero member, so
 * an empty value prints as 0.
 */
namespace Server76.Logic.ESM;

[Flags]
public enum ATXFLAG : ulong
{
    SkipHAVOKonload = 1UL,
    ServerAuthoritative = 2UL,
    DisablePermanentDecals = 4UL,
    NeverVisibleDistant = 8UL,
    ItemDispenser = 16UL,
    ItemDispenserPickedup = 32UL,
    Fasttravelrestricted = 64UL,
    BlockItemDispenser = 128UL,
    Premium = 256UL,
    VisibleDistant = 512UL,
    CameraWeaponDetectable = 1024UL,
    Fallout1st = 2048UL,
    BullionRewardObject = 4096UL,
    REFRinvalidatesprevis = 8192UL,
    DeletedREFRinvalidatesprevis = 16384UL,
    Containerweightcalculationqueued = 32768UL,
    AtomicMod = 65536UL,
    Norefreshbody3Donload = 131072UL,
}
