namespace Server76.Logic.Common;

/// <summary>
/// Defines simple geometric primitives used to represent nodes in a world space model.
/// </summary>
public enum WorldSpaceModelPrimitiveShapes
{
    /// <summary>
    /// Values follow declaration order; None is the zero value.
    /// </summary>
    None,
    Box,
    Sphere
}
