namespace LightboxCore.DM
{
    /// <summary>
    /// One Data Management version
    /// </summary>
    public class Version
    {
        public VersionData Data { get; set; }
    }
}
