/*
 * Holds the Raynet API user name, API key and instance name, each defaulting to an empty string.
 */
namespace Evsalix.RaynetKonektor.Models.Settings
{
    public class RayApiSettings
    {
        public string UzivJmeno { get; set; } = string.Empty;
        public string ApiKlic { get; set; } = string.Empty;
        public string NazevInstance { get; set; } = string.Empty;
    }
}
