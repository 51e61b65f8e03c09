using System.ComponentModel;

namespace LightGbmMcpServer.Tools;

/// <summary>
/// Input for exporting a model to various formats.
/// </summary>
/// <param name="ModelId">Identifier of the model to export.</param>
/// <param name="OutputPath">Path to save the exported model.</param>
/// <param name="IncludeMetadata">Include JSON metadata alongside the model (default: true).</param>
internal sealed record ExportModelInput(string ModelId, string OutputPath, bool IncludeMetadata = true);

/// <summary>
/// Input for importing a model from a file.
/// </summary>
/// <param name="ModelPath">Path to the model file to import.</param>
/// <param name="Name">Optional name for the imported model. If not provided, uses the filename.</param>
internal sealed record ImportModelInput(string ModelPath, string? Name = null);

/// <summary>
/// Response from the DeleteModel tool.
/// </summary>
/// <param name="ModelId">Identifier of the deleted model.</param>
/// <param name="Message">Status message.</param>
public sealed record DeleteModelResponse(
    [property: Description("Identifier of the deleted model.")]
    string ModelId,
    [property: Description("Status message.")]
    string Message);

/// <summary>
/// Response from the ExportModel tool.
/// </summary>
/// <param name="ModelId">Identifier of the exported model.</param>
/// <param name="ExportedPath">Path where the model was exported.</param>
/// <param name="MetadataPath">Path to the metadata JSON file if included.</param>
/// <param name="Message">Status message.</param>
public sealed record ExportModelResponse(
    [property: Description("Identifier of the exported model.")]
    string ModelId,
    [property: Description("Path where the model was exported.")]
    string ExportedPath,
    [property: Description("Path to the metadata JSON file if included.")]
    string? MetadataPath,
    [property: Description("Status message.")]
    string Message);

/// <summary>
/// Response from the ImportModel tool.
/// </summary>
/// <param name="ModelId">New identifier assigned to the imported model.</param>
/// <param name="TaskType">Task type detected from the model file.</param>
/// <param name="Message">Status message.</param>
public sealed record ImportModelResponse(
    [property: Description("New identifier assigned to the imported model.")]
    string ModelId,
    [property: Description("Task type detected from the model file.")]
    string TaskType,
    [property: Description("Status message.")]
    string Message);
