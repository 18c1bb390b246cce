namespace Evsalix.RaynetKonektor.Models.Raynet
{
    public class RaynetAttachment_Link
    {
        public string Link { get; set; } = string.Empty;
        public string LinkName { get; set; } = string.Empty;
    }
    public class RaynetAttachment_File
    {
        public long FileSize { get; set; }
        public string FileName { get; set; } = string.Empty;
        public string Uuid { get; set; } = string.Empty;
        public string ContentType { get; set; } = string.Empty;
    }
}
