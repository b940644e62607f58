namespace Chimera.Core
{
    public static class KoRandomizer
    {
        /// <summary>
        /// The random number generator used by the SDK, provided by the engine layer
        /// </summary>
        public static Math.IRandomizer activeRandomizer;
    }
}
