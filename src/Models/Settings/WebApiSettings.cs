/*
 * Groups the web API options into a service part (enabled flag, identification) and a webhook part
 * (URL, token, API key description, allowed caller IPs); the IP list starts empty, not null.
 */
namespace Evsalix.RaynetKonektor.Models.Settings
{
    public class WebApiSettings
    {
        public WebApi_ServiceSettings Service { get; set; }
        public WebApi_WebhookSettings Webhook { get; set; }
    }

    public class WebApi_ServiceSettings
    {
        public bool Povolen { get; set; }
        public string Identifikace { get; set; }
    }

    public class WebApi_WebhookSettings
    {
        public string Url { get; set; }
        public string SecretToken { get; set; }
        public string DescriptionApiKey { get; set; }
        public List<string> PovoleneIpAdresyProVolani { get; set; } = new List<string>();
    }
}
