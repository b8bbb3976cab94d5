namespace ZenriVel.DotNetShared.OS.Interfaces;

/// <summary>
/// The power status of this machine as text.
/// </summary>
public interface IPowerState
{
    string GetState();
}
