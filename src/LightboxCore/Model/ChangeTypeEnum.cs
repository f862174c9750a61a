namespace LightboxCore.Model
{
    /// <summary>
    /// How an element changed between two versions
    /// </summary>
    public enum ChangeTypeEnum
    {
        ChangeTypeUnknown,
        ChangeTypeCreated,
        ChangeTypeUntouched,
        ChangeTypeModified
    }
}
