namespace Syrinix.Services.Remote;

/// <summary>The relay connection of remote access.</summary>
public enum RelayState { Off, Offline, Connecting, Online }
