namespace Syrinix.Engine;

/// <summary>
/// Where the local engine is. Idle is first, so a State that was never set reads as Idle
/// (callers test <c>State == default</c>).
/// </summary>
public enum EngineState { Idle, Starting, Loading, Ready, Error, NoModel, Stopped }
