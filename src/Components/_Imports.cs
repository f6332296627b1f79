namespace quavevik.Components
{
    /// <summary>
    /// Holds no members, and Execute does nothing.
    /// </summary>
    public class _Imports
    {
        protected void Execute()
        {
        }
    }
}
