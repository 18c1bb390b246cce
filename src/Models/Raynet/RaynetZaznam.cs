/*
 * Base class for objects sent to Raynet, with a helper that turns a raw JSON value into a plain
 * .NET value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evsalix.RaynetKonektor.Models.Raynet
{
    /// <summary>
    /// Předek pro tridy predavane Raynetu
    /// </summary>
    public class RaynetZaznamBase
    {
        /// <summary>
        /// Numbers are tried as int, then long, then decimal: 5 gives an int, 5000000000 a long,
        /// 1.5 a decimal. Objects, arrays and numbers that fit none of these come back as text.
        /// </summary>
        protected static object? PrevedJsonElement(JsonElement element)
        {
            return element.ValueKind switch
            {
                JsonValueKind.String => element.GetString(),
                JsonValueKind.Number when element.TryGetInt32(out var i) => i,
                JsonValueKind.Number when element.TryGetInt64(out var l) => l,
                JsonValueKind.Number when element.TryGetDecimal(out var d) => d,
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Null => null,
                _ => element.ToString()
            };
        }
    }
}
