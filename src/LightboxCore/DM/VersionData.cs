/*
 * Holds one Data Management version as its JSON nests it: Id is the version urn, Attributes carry
 * its name and number, and Relationships.Derivatives.Data.Id is the urn of its derivatives.
 */
namespace LightboxCore.DM
{
    /// <summary>
    /// A Data Management version: its urn (Id), number and derivatives urn
    /// </summary>
    public class VersionData
    {
        public string Id { get; set; }
        public VersionAttributes Attributes { get; set; }
        public VersionRelationships Relationships { get; set; }

        public class VersionAttributes
        {
            public string Name { get; set; }
            /// <summary>
            /// Nullable, so it stays null when an answer carries no number.
            /// </summary>
            public int? VersionNumber { get; set; }
        }

        public class VersionRelationships
        {
            public DerivativesLink Derivatives { get; set; }
        }

        public class DerivativesLink
        {
            public DerivativesData Data { get; set; }
        }

        public class DerivativesData
        {
            public string Id { get; set; }
        }
    }
}
