namespace LightboxCore.Model
{
    /// <summary>
    /// What a rule runs on
    /// </summary>
    public enum RuleTriggerEnum
    {
        ElementAdded,
        ElementModified,
        ElementRemoved
    }
}
