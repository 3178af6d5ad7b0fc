namespace BloodTrail.src.Config;

/// <summary>
/// A config file of this mod: ModConfig reads, writes and clones its implementations
/// through their (ICoreAPI, previous config) constructor.
/// </summary>
public interface IModConfig
{
}
