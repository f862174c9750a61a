namespace LightboxCore.Model
{
    /// <summary>
    /// Associates a local element with an element of a reference, under a rules set
    /// </summary>
    public class Association
    {
        public int Id { get; set; } = -1;
        public string LocalId { get; set; }
        public int ReferenceId { get; set; } = -1;
        public string ExternalId { get; set; }
        public int RulesSetId { get; set; } = -1;
        /// <summary>
        /// The reference version the association is up to date with
        /// </summary>
        public int Version { get; set; }

        public Association()
        {
        }

        public Association(Association other)
        {
            Id = other.Id;
            LocalId = other.LocalId;
            ReferenceId = other.ReferenceId;
            ExternalId = other.ExternalId;
            RulesSetId = other.RulesSetId;
            Version = other.Version;
        }
    }
}
