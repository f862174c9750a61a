using System.Collections.Generic;

namespace LightboxCore.Model
{
    /// <summary>
    /// The changes of a reference's elements from one version to another
    /// </summary>
    public class Changes
    {
        public int ReferenceId { get; set; }
        public int CurrentVersion { get; set; }
        public int PreviousVersion { get; set; }
        public List<ChangeInfo> ElementChanges { get; set; } = new List<ChangeInfo>();

        public Changes(int referenceId, int currentVersion, int previousVersion)
        {
            ReferenceId = referenceId;
            CurrentVersion = currentVersion;
            PreviousVersion = previousVersion;
        }
    }
}
