namespace Server76.Logic.Common.FormIDRemapper.FormIndexLists;
public enum Globals : uint { None }
