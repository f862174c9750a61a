namespace LightboxCore.Model
{
    /// <summary>
    /// An object of a model view
    /// </summary>
    public class ModelViewObjectData
    {
        /// <summary>
        /// Data held by each node of a view's object tree, as returned by GetModelViewMetadata.
        /// </summary>
        public int InternalId { get; set; }
        public string Name { get; set; }
    }
}
