/*
 * Three logical combiners, AND, OR and NOT, valued zero to two.
 */
namespace Server76.Logic.World.Managers
{
  public enum TypeReturned
  {
    AND,
    OR,
    NOT
  }
}
