namespace LightboxCore
{
    /// <summary>
    /// The host's client settings
    /// </summary>
    public class LightboxClient
    {
        /// <summary>
        /// How Lightbox reaches Forge
        /// </summary>
        public ForgeAPIConfiguration ForgeAPIConfiguration { get; set; }
    }
}
