using System.Collections.Generic;

namespace LightboxCore.Model
{
    /// <summary>
    /// The changes of a reference not yet acknowledged
    /// </summary>
    public class ChangesStatus
    {
        public int ReferenceId { get; set; }
        public List<ChangeInfo> Changes { get; set; } = new List<ChangeInfo>();
    }
}
