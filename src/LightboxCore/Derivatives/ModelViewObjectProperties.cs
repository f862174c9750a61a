using System.Collections.Generic;

namespace LightboxCore.Derivatives
{
    /// <summary>
    /// The properties of an object of a model view, by category and name
    /// </summary>
    public class ModelViewObjectProperties
    {
        public int objectid { get; set; }
        public string name { get; set; }
        public string externalId { get; set; }
        public Dictionary<string, Dictionary<string, string>> properties { get; set; }
    }
}
