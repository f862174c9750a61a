namespace LightboxCore.DM
{
    /// <summary>
    /// A Data Management project
    /// </summary>
    public class Project
    {
        public ResourceData Data { get; set; }
    }
}
