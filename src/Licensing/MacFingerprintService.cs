/*
 * Derives a macOS machine identifier by running three system commands and pulling the hardware
 * UUID, the platform serial number and the CPU brand string out of their text output. It then
 * hashes the non-empty values with SHA-256. Each reader goes through RunCommand and turns any
 * failure or missing value into an empty string, so one unavailable source drops out of the hash
 * instead of aborting it. GetFingerprint throws only when joining or hashing fails.
 * GetHardwareInfo gathers the same values plus environment details into a dictionary for
 * diagnostics.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace LightGbmMcpServer.Licensing;

/// <summary>
/// macOS 硬件指纹服务
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
public class MacFingerprintService : IFingerprintService
{
    /// <summary>
    /// Receives debug, warning and error messages; the UUID and serial are logged only as short
    /// prefixes.
    /// </summary>
    private readonly ILogger<MacFingerprintService> _logger;

    /// <summary>
    /// 初始化 MacFingerprintService 的新实例
    /// </summary>
    /// <param name="logger">日志记录器</param>
    public MacFingerprintService(ILogger<MacFingerprintService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// 获取硬件指纹（SHA256 十六进制哈希，与 Windows 版本一致）
    /// </summary>
    /// <returns>64位十六进制硬件指纹哈希值</returns>
    public string GetFingerprint()
    {
        try
        {
            // The order UUID, serial, CPU brand is part of the hashed input, so reordering these
            // entries changes the fingerprint produced for the same machine.
            var components = new List<string>
            {
                GetHardwareUUID(),
                GetPlatformSerialNumber(),
                GetCpuBrand()
            };

            // 合并并生成哈希
            var combined = string.Join("|", components.Where(c => !string.IsNullOrEmpty(c)));
            // Empty components are skipped before joining, so with a missing serial the input is
            // "UUID|brand" rather than "UUID||brand"; the logged count likewise covers only
            // non-empty components.
            _logger.LogDebug("Fingerprint components: {Count} items", components.Count(c => !string.IsNullOrEmpty(c)));

            using var sha256 = SHA256.Create();
            var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(combined));
            // SHA-256 yields 32 bytes, which Convert.ToHexString renders as 64 uppercase hex
            // characters; only the first 8 are logged below.
            var fingerprint = Convert.ToHexString(bytes);

            _logger.LogInformation("Generated hardware fingerprint: {Prefix}...", fingerprint[..8]);
            return fingerprint;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to generate hardware fingerprint");
            // Any failure here is logged and rethrown as InvalidOperationException with the cause
            // attached; component lookups do not reach this handler because each catches its own
            // errors.
            throw new InvalidOperationException("Cannot generate hardware fingerprint", ex);
        }
    }

    /// <summary>
    /// 获取硬件 UUID
    /// </summary>
    private string GetHardwareUUID()
    {
        try
        {
            // Queries the IOPlatformExpertDevice class, whose property listing includes a line for
            // IOPlatformUUID.
            var output = RunCommand("ioreg", "-rd1 -c IOPlatformExpertDevice");
            foreach (var line in output.Split('\n'))
            {
                if (line.Contains("IOPlatformUUID"))
                {
                    var parts = line.Split('=');
                    if (parts.Length >= 2)
                    {
                        // A line like "IOPlatformUUID" = "ABC-123" splits on '=' into the key and
                        // ` "ABC-123"`; trimming whitespace, then quotes, leaves ABC-123. Only the
                        // first matching line is used.
                        var uuid = parts[1].Trim().Trim('"');
                        // Math.Min keeps the slice in range when the value is shorter than 8
                        // characters.
                        _logger.LogDebug("Hardware UUID: {Prefix}...", uuid[..Math.Min(8, uuid.Length)]);
                        return uuid;
                    }
                }
            }
            _logger.LogWarning("Hardware UUID not found in ioreg output");
            // An empty string makes GetFingerprint leave this component out of the hash.
            return "";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get Hardware UUID");
            return "";
        }
    }

    /// <summary>
    /// 获取平台序列号
    /// </summary>
    private string GetPlatformSerialNumber()
    {
        try
        {
            // system_profiler prints "Label: value" lines; the first line containing "Serial
            // Number" is taken.
            var output = RunCommand("system_profiler", "SPHardwareDataType");
            foreach (var line in output.Split('\n'))
            {
                if (line.Contains("Serial Number"))
                {
                    var parts = line.Split(':');
                    if (parts.Length >= 2)
                    {
                        // For "Serial Number (system): C02XYZ" the split gives " C02XYZ" at index
                        // 1, trimmed to C02XYZ; a further colon inside the value would cut it at
                        // that point.
                        var serial = parts[1].Trim();
                        _logger.LogDebug("Serial Number: {Prefix}...", serial[..Math.Min(4, serial.Length)]);
                        return serial;
                    }
                }
            }
            _logger.LogWarning("Serial Number not found");
            return "";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get Serial Number");
            return "";
        }
    }

    /// <summary>
    /// 获取 CPU 品牌信息
    /// </summary>
    private string GetCpuBrand()
    {
        try
        {
            // With -n, sysctl prints only the value of machdep.cpu.brand_string, so trimming the
            // trailing newline is all the parsing needed.
            var output = RunCommand("sysctl", "-n machdep.cpu.brand_string");
            var brand = output.Trim();
            if (!string.IsNullOrEmpty(brand))
            {
                _logger.LogDebug("CPU Brand: {Brand}", brand);
                return brand;
            }
            _logger.LogWarning("CPU brand not available");
            return "";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get CPU brand");
            return "";
        }
    }

    /// <summary>
    /// 运行系统命令
    /// </summary>
    private static string RunCommand(string command, string arguments)
    {
        // UseShellExecute must be false for standard output to be redirected and read as a string.
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = command,
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }
        };

        process.Start();
        // ReadToEnd blocks until the command closes its output; WaitForExit(5000) then bounds only
        // the wait for exit, and whatever was read is returned regardless of exit status.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit(5000);
        return output;
    }

    /// <summary>
    /// 获取详细的硬件信息（用于调试）
    /// </summary>
    public Dictionary<string, string> GetHardwareInfo()
    {
        var info = new Dictionary<string, string>();

        try
        {
            info["HardwareUUID"] = GetHardwareUUID();
            info["SerialNumber"] = GetPlatformSerialNumber();
            info["CpuBrand"] = GetCpuBrand();
            // GetFingerprint reruns all three commands. If it throws, entries already added stay
            // and "Error" holds the message.
            info["Fingerprint"] = GetFingerprint();
            info["MachineName"] = Environment.MachineName;
            info["UserName"] = Environment.UserName;
            info["OSVersion"] = Environment.OSVersion.ToString();
            info["ProcessorCount"] = Environment.ProcessorCount.ToString();
            info["Architecture"] = RuntimeInformation.ProcessArchitecture.ToString();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get hardware info");
            info["Error"] = ex.Message;
        }

        return info;
    }
}
