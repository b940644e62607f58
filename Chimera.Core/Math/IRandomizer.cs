namespace Chimera.Core.Math
{
    /// <summary>
    /// A random number generator, provided by the engine layer
    /// </summary>
    public interface IRandomizer
    {
        int Next();
        long NextLong();
        double NextDouble();
        double Range(double min, double max);
        float Range(float min, float max);
        /// <summary>
        /// Unity's implementation leaves max out: Range(3, 6) gives 3 to 5.
        /// </summary>
        int Range(int min, int max);
    }
}
