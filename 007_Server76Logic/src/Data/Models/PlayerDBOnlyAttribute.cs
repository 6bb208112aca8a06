namespace Server76.Logic.Data.Models;

// Marks the class as being for the Player database.
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class PlayerDBOnlyAttribute : System.Attribute
{
}
