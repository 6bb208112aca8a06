/*
 * Four statement kinds (call, assignment, if, return), valued zero to three.
 */
namespace Server76.Logic.Papyrus.Source
{
  public enum PapyrusStatementKind
  {
    Call,
    Assignment,
    If,
    Return,
  }
}
