using System.Collections.Generic;

namespace LightboxCore.DM
{
    /// <summary>
    /// The versions of a Data Management item
    /// </summary>
    public class Versions
    {
        public List<VersionData> Data { get; set; }
    }
}
