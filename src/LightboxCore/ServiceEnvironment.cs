namespace LightboxCore
{
    /// <summary>
    /// The Forge environments
    /// </summary>
    public enum ServiceEnvironment
    {
        Production,
        Staging
    }
}
