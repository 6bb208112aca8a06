namespace Server76.Common.Common;

/// <summary>
/// None is 0 and Var is 6.
/// </summary>
public enum ScriptVarTypes : int
{
    None,
    Object,
    String,
    Int,
    Float,
    Bool,
    Var,

    // Other spellings the callers use.
    Ref = Object
}
