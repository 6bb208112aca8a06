namespace Server76.Logic.Common.FormIDRemapper.FormIndexLists;
public enum MessagesForms : uint { None }
