/*
 * Names the three coordinate axes, X, Y and Z, valued 0 to 2.
 */
namespace Server76.Logic.Papyrus
{
  public enum Axis
  {
    X,
    Y,
    Z
  };
}
