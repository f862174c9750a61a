namespace LightboxCore.DM
{
    /// <summary>
    /// A Data Management hub, project or item: its id and the attributes that name it
    /// </summary>
    public class ResourceData
    {
        public string Id { get; set; }
        public ResourceAttributes Attributes { get; set; }

        public class ResourceAttributes
        {
            public string Name { get; set; }
            public string DisplayName { get; set; }
            public string PathInProject { get; set; }
        }
    }
}
