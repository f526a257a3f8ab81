namespace Garrinia.Core.Storage;

/// <summary>How transfers from a paired device are handled; the first member is the default.</summary>
public enum KnownPolicy { Auto, Ask }

/// <summary>How transfers from a device that isn't paired are handled; the first member is the default.</summary>
public enum UnknownPolicy { Ask, OnlyMine }
