namespace LightboxCore.Services
{
    /// <summary>
    /// A version of a reference, by urn or by number
    /// </summary>
    public class VersionInfo
    {
        public string VersionUrn { get; set; }
        public int VersionNumber { get; set; }
    }
}
