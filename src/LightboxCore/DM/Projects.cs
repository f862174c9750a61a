using System.Collections.Generic;

namespace LightboxCore.DM
{
    /// <summary>
    /// The projects of a hub
    /// </summary>
    public class Projects
    {
        public List<ResourceData> Data { get; set; }
    }
}
