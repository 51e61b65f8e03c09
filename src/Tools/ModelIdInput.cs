/*
 * Immutable record that carries one model identifier string as tool input.
 */
using System.ComponentModel;

namespace LightGbmMcpServer.Tools
{
    /// <summary>
    /// The property target puts the Description on the generated property, not on the constructor
    /// parameter.
    /// </summary>
    internal sealed record ModelIdInput(
        [property: Description("model_id to load, e.g. A1M_bs_d5_big. The Python server appends .txt automatically.")]
        string ModelId);
}
