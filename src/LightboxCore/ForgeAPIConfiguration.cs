namespace LightboxCore
{
    /// <summary>
    /// How Lightbox reaches Forge
    /// </summary>
    public class ForgeAPIConfiguration
    {
        /// <summary>
        /// The bearer token sent with each request
        /// </summary>
        public string AccessToken { get; set; }

        /// <summary>
        /// The Forge environment to call
        /// </summary>
        public ServiceEnvironment Environment { get; set; }

        /// <summary>
        /// How long to wait for a Forge job, in seconds
        /// </summary>
        public double Timeout { get; set; }
    }
}
