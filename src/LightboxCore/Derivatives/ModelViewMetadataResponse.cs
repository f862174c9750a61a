/*
 * Holds the object tree of one model view. Each object nests its children in Objects, which keeps
 * its default of null when an answer leaves them out, as for a leaf.
 */
using System.Collections.Generic;

namespace LightboxCore.Derivatives
{
    /// <summary>
    /// The object hierarchy of a model view
    /// </summary>
    public class ModelViewMetadataResponse
    {
        public ModelViewData Data { get; set; }

        public class ModelViewData
        {
            public List<ModelViewObject> Objects { get; set; }
        }

        public class ModelViewObject
        {
            public int ObjectId { get; set; }
            public string Name { get; set; }
            public List<ModelViewObject> Objects { get; set; }
        }
    }
}
