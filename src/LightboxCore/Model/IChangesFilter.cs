namespace LightboxCore.Model
{
    /// <summary>
    /// Chooses the changes a caller wants
    /// </summary>
    public interface IChangesFilter
    {
        /// <summary>
        /// Whether the change is kept
        /// </summary>
        bool Passes(ChangeInfo change);
    }
}
