namespace Priridex.MediaCaching
{
    /// <summary>
    /// Describes a cached file that waits to be moved into place
    /// </summary>
    public class CacheManifest
    {
        public bool Zipped { get; set; }
        public string Conversion { get; set; }
        public string DestinationFile { get; set; }
        public string SourceFile { get; set; }
    }
}
