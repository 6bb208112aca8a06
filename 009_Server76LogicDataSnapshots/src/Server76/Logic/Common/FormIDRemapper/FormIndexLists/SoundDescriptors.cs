namespace Server76.Logic.Common.FormIDRemapper.FormIndexLists;
public enum SoundDescriptors : uint { None }
