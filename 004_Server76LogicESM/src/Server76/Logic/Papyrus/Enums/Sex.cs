namespace Server76.Logic.Papyrus.Enums;

/// <summary>An actor's sex as Papyrus passes it (GetIsSex): any non-zero value reads as female.</summary>
public enum Sex
{
    Male = 0,
    Female = 1
}
