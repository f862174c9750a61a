namespace LightboxCore.Model
{
    /// <summary>
    /// A referenced model: a Data Management item (lineage) of a project
    /// </summary>
    public class Reference
    {
        public int Id { get; set; } = -1;
        public string ProjectId { get; set; }
        public string LineageId { get; set; }
        /// <summary>
        /// The last version whose changes were taken in
        /// </summary>
        public int LastKnownVersion { get; set; }
        public string ProjectRegion { get; set; }

        public Reference()
        {
        }

        public Reference(Reference other)
        {
            Id = other.Id;
            ProjectId = other.ProjectId;
            LineageId = other.LineageId;
            LastKnownVersion = other.LastKnownVersion;
            ProjectRegion = other.ProjectRegion;
        }
    }
}
