/*
 * Derives a Windows machine identifier from three sources: the registry MachineGuid, the first
 * processor's ProcessorId and the baseboard serial number, the last two read through WMI. It joins
 * the non-empty values with "|" and hashes them with SHA-256 into uppercase hex. Each reader
 * catches its own errors and returns an empty string, so a missing source is dropped from the
 * hashed input rather than failing the call. GetFingerprint throws only if joining or hashing
 * fails. GetHardwareInfo collects the raw values, the fingerprint and environment details for
 * diagnostics.
 */
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace LightGbmMcpServer.Licensing;

/// <summary>
/// Windows 硬件指纹服务
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class WindowsFingerprintService : IFingerprintService
{
    private readonly ILogger<WindowsFingerprintService> _logger;

    /// <summary>
    /// 初始化 WindowsFingerprintService 的新实例
    /// </summary>
    /// <param name="logger">日志记录器</param>
    public WindowsFingerprintService(ILogger<WindowsFingerprintService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// 获取硬件指纹（SHA256 十六进制哈希）
    /// </summary>
    /// <returns>64位十六进制硬件指纹哈希值</returns>
    public string GetFingerprint()
    {
        try
        {
            // The order MachineGuid, CPU ID, motherboard serial is part of the hashed input, so
            // reordering these entries changes the fingerprint for the same machine.
            var components = new List<string>
            {
                GetMachineGuid(),
                GetCpuId(),
                GetMotherboardSerial()
            };

            // 合并并生成哈希
            var combined = string.Join("|", components.Where(c => !string.IsNullOrEmpty(c)));
            // This count is the list size including empty entries, so it is 3 whichever readers
            // succeeded; the joined input above contains only the non-empty ones.
            _logger.LogDebug("Fingerprint components: {Count} items", components.Count);

            using var sha256 = SHA256.Create();
            var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(combined));
            // The 32-byte hash becomes 64 uppercase hex characters, of which the log shows the
            // first 8.
            var fingerprint = Convert.ToHexString(bytes);

            _logger.LogInformation("Generated hardware fingerprint: {Prefix}...", fingerprint[..8]);
            return fingerprint;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to generate hardware fingerprint");
            // Failures are logged and rethrown as InvalidOperationException carrying the original
            // exception.
            throw new InvalidOperationException("Cannot generate hardware fingerprint", ex);
        }
    }

    /// <summary>
    /// 获取机器唯一标识（最稳定）
    /// </summary>
    private string GetMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // The null-conditional calls make a missing key and a missing value both end up as
            // null, which the check below turns into an empty component.
            var guid = key?.GetValue("MachineGuid")?.ToString();

            if (string.IsNullOrEmpty(guid))
            {
                _logger.LogWarning("MachineGuid not found in registry");
                return "";
            }

            _logger.LogDebug("Machine GUID: {Prefix}...", guid[..8]);
            return guid;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get Machine GUID");
            return "";
        }
    }

    /// <summary>
    /// 获取 CPU ID
    /// </summary>
    private string GetCpuId()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
            using var collection = searcher.Get();

            // Only the first Win32_Processor instance is read, so with several processors the ID
            // comes from whichever one WMI lists first.
            var cpu = collection.Cast<ManagementObject>().FirstOrDefault();
            var processorId = cpu?["ProcessorId"]?.ToString();

            if (string.IsNullOrEmpty(processorId))
            {
                _logger.LogWarning("CPU ID not available");
                return "";
            }

            _logger.LogDebug("CPU ID: {Prefix}...", processorId[..Math.Min(8, processorId.Length)]);
            return processorId;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get CPU ID");
            return "";
        }
    }

    /// <summary>
    /// 获取主板序列号
    /// </summary>
    private string GetMotherboardSerial()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
            using var collection = searcher.Get();

            var motherboard = collection.Cast<ManagementObject>().FirstOrDefault();
            // Besides null or empty, the literal text "Base Board Serial Number" (after trimming)
            // counts as no value and is left out of the hash.
            var serial = motherboard?["SerialNumber"]?.ToString();

            // 过滤无效值
            if (string.IsNullOrEmpty(serial) || serial.Trim() == "Base Board Serial Number")
            {
                _logger.LogWarning("Motherboard serial not available or default value");
                return "";
            }

            // Logs at most 4 characters; Math.Min keeps the slice in range for short serials.
            _logger.LogDebug("Motherboard Serial: {Prefix}...", serial[..Math.Min(4, serial.Length)]);
            return serial;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get motherboard serial");
            return "";
        }
    }

    /// <summary>
    /// 获取详细的硬件信息（用于调试）
    /// </summary>
    public Dictionary<string, string> GetHardwareInfo()
    {
        var info = new Dictionary<string, string>();

        try
        {
            info["MachineGuid"] = GetMachineGuid();
            info["CpuId"] = GetCpuId();
            info["MotherboardSerial"] = GetMotherboardSerial();
            // GetFingerprint queries the registry and WMI again. If it throws, earlier entries
            // remain and "Error" holds the message.
            info["Fingerprint"] = GetFingerprint();
            info["MachineName"] = Environment.MachineName;
            info["UserName"] = Environment.UserName;
            info["OSVersion"] = Environment.OSVersion.ToString();
            info["ProcessorCount"] = Environment.ProcessorCount.ToString();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get hardware info");
            info["Error"] = ex.Message;
        }

        return info;
    }
}
