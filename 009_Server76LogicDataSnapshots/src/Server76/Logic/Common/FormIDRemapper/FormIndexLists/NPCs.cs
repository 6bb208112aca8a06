namespace Server76.Logic.Common.FormIDRemapper.FormIndexLists;
public enum NPCs : uint { None }
