namespace Server76.Logic.Common.FormIDRemapper.FormIndexLists;
public enum Quests : uint { None }
