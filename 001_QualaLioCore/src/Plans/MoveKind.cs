namespace QualaLio.Core.Plans;

/// <summary>What a plan step does: move an item, move a folder, or make a new folder.</summary>
public enum MoveKind { Item, Folder, CreateFolder }
