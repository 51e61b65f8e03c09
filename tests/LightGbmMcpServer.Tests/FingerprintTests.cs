/*
 * Runs MacFingerprintService on a non-macOS machine by putting the stubs folder first on PATH,
 * then checks its hardware values against this machine's /etc/machine-id and /proc/cpuinfo and
 * recomputes the fingerprint as an SHA-256 hash.
 */
using System.Security.Cryptography;
using System.Text;
using LightGbmMcpServer.Licensing;
using Microsoft.Extensions.Logging.Abstractions;

namespace LightGbmMcpServer.Tests;

public class FingerprintTests
{
    [Fact]
    public void MacFingerprintHashesThisMachinesValuesFromTheStandIns()
    {
        var stubs = AppContext.BaseDirectory;
        // Walks up from the build output until some parent holds a stubs folder; trimming the
        // trailing slash makes GetDirectoryName go up one level.
        while (!Directory.Exists(Path.Combine(stubs, "stubs")))
        {
            stubs = Path.GetDirectoryName(stubs.TrimEnd('/'))!;
        }

        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs") + ":" + path);
        try
        {
#pragma warning disable CA1416 // macOS's commands come from stubs/ here.
            var service = new MacFingerprintService(NullLogger<MacFingerprintService>.Instance);
            var info = service.GetHardwareInfo();
            var fingerprint = service.GetFingerprint();
#pragma warning restore CA1416

            var machineId = File.ReadAllText("/etc/machine-id").Trim().ToUpperInvariant();
            Assert.Equal(machineId, info["HardwareUUID"].Replace("-", ""));
            var cpu = File.ReadLines("/proc/cpuinfo").First(line => line.StartsWith("model name"));
            Assert.Equal(cpu[(cpu.IndexOf(':') + 1)..].Trim(), info["CpuBrand"]);

            var parts = new[] { info["HardwareUUID"], info["SerialNumber"], info["CpuBrand"] }.Where(part => part.Length > 0);
            // Expected fingerprint: the non-empty parts joined with '|', UTF-8 encoded, hashed and
            // written as upper-case hex.
            var expected = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", parts))));
            Assert.Equal(expected, fingerprint);
            Assert.Equal(fingerprint, info["Fingerprint"]);
        }
        finally
        {
            // PATH is process-wide, so it is restored even when an assertion fails.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
