using System.Collections.Generic;

namespace LightboxCore.Derivatives
{
    /// <summary>
    /// The views of a version's derivatives
    /// </summary>
    public class ModelMetadata
    {
        public MetadataData Data { get; set; }

        /// <summary>
        /// Gets the guid of the view of that name, or null
        /// </summary>
        public string GetViewGuid(string viewName)
        {
            return Data?.Metadata?.Find(x => x.Name == viewName)?.Guid;
        }

        public class MetadataData
        {
            public List<ViewMetadata> Metadata { get; set; }
        }

        public class ViewMetadata
        {
            public string Name { get; set; }
            public string Role { get; set; }
            public string Guid { get; set; }
        }
    }
}
