namespace Server76.Logic.ESM.Raw;

/// <summary>Type byte of a compiled script value.</summary>
public enum PexValKind : byte
{
    None = 0,
    Ident = 1,
    Str = 2,
    Int = 3,
    Float = 4,
    Bool = 5,
}
