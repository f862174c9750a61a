namespace LightboxCore.Derivatives
{
    /// <summary>
    /// A version's derivatives manifest
    /// </summary>
    public class Manifest
    {
        /// <summary>
        /// success, inprogress, failed...
        /// </summary>
        public string Status { get; set; }
    }
}
