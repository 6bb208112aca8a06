/*
 * Names the value kinds a raw field can be read as.
 */
namespace Server76.Logic.ESM.Raw;

public enum EsmVT
{
    U8,
    S8,
    U16,
    S16,
    U32,
    S32,
    U64,
    S64,
    F32,
    FormID,
    ZString,
    LString,
    Bytes,
    Unused,
}
