using System.ComponentModel.DataAnnotations;

namespace LightGbmMcpServer.Infrastructure;

/// <summary>
/// Configuration options for the LightGBM engine.
/// </summary>
public sealed class LightGbmEngineOptions
{
    /// <summary>Root directory for model storage.</summary>
    [StringLength(512)]
    public string? ModelRootDirectory { get; set; }

    /// <summary>Random seed (determinism).</summary>
    public int? RandomSeed { get; set; }

    /// <summary>Number of threads for parallel training.</summary>
    public int? NumberOfThreads { get; set; }
}
