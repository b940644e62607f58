namespace Chimera.Unity
{
    /// <summary>
    /// The state a module reports back to the loader once its loading phase ends
    /// </summary>
    public class LoadModuleContext
    {
        /// <summary>
        /// Defaults to false, so a module must set it or be counted as failed.
        /// </summary>
        public bool isSuccessful;
        public string errorMessage;
    }
}
