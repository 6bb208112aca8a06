/*
 * Packs a 64-bit Papyrus handle from three parts and reads each part back: a 32-bit form ID in the
 * low bits, a 16-bit sub-index in bits 32 to 47, and a 16-bit type tag in bits 48 to 63.
 */
namespace Server76.Logic.Papyrus.Source;

public static class PapyrusHandle
{
    /// <summary>
    /// Type tag 0, sub-index 0xFFFF, form ID 0. ForForm ORs an ID into it, so ForForm(0x1234) gives
    /// 0x0000_FFFF_0000_1234, a whole-form handle.
    /// </summary>
    public const ulong Empty = 0x0000_FFFF_0000_0000UL;
    public const ushort WholeForm = 0xFFFF;
    public const ushort TypeForm = 0;
    public const ushort TypeAlias = 1;
    public const ushort TypeFormIndirect = 2;
    public const ushort TypeOwnerSub = 5;

    public static ulong ForForm(uint formId)
        => Empty | formId;

    public static ulong ForInstancedItem(uint containerFormId, ushort itemIndex)
        => Make(containerFormId, itemIndex, TypeForm);

    public static ulong ForAlias(uint questFormId, ushort aliasId)
        => Make(questFormId, aliasId, TypeAlias);

    /// <summary>
    /// Shifts bind tighter than OR. Example: Make(0x10, 3, TypeAlias) = 1&lt;&lt;48 | 3&lt;&lt;32 |
    /// 0x10 = 0x0001_0003_0000_0010.
    /// </summary>
    public static ulong Make(uint formId, ushort subIndex = WholeForm, ushort typeTag = TypeForm)
        => (ulong)typeTag << 48 | (ulong)subIndex << 32 | formId;

    public static uint FormId(ulong handle)
        => (uint)(handle & 0xFFFF_FFFFUL);

    public static ushort SubIndex(ulong handle)
        => (ushort)(handle >> 32 & 0xFFFFUL);

    public static ushort TypeTag(ulong handle)
        => (ushort)(handle >> 48 & 0xFFFFUL);

    public static bool IsForm(ulong handle)
        => TypeTag(handle) == TypeForm;

    public static bool IsWholeForm(ulong handle)
        => SubIndex(handle) == WholeForm;
}
