namespace LightGbmMcpServer.Licensing;

/// <summary>
/// Service for generating deterministic device fingerprints
/// </summary>
public interface IFingerprintService
{
    /// <summary>
    /// Must return the same value on the same device, since the licence is tied to it.
    /// </summary>
    string GetFingerprint();
    Dictionary<string, string> GetHardwareInfo();
}
