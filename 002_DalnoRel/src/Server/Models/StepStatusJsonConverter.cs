using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalnoRel.Server.Models;

/// <summary>
/// Serializes <see cref="StepStatus"/> as its camelCase string
/// (<c>ok</c> / <c>warning</c> / <c>failed</c> / <c>unknown</c>) rather than the default
/// PascalCase member name (<c>Ok</c> / <c>Warning</c> / <c>Failed</c>). The alias
/// <c>OK</c> shares Ok's value and also writes <c>ok</c>.
/// Integer values are not accepted.
/// </summary>
public sealed class StepStatusJsonConverter : JsonStringEnumConverter
{
    /// <summary>
    /// The false argument disallows integer values, so numeric JSON for a StepStatus fails to
    /// deserialize.
    /// </summary>
    public StepStatusJsonConverter() : base(JsonNamingPolicy.CamelCase, false) { }
}
