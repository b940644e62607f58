namespace Chimera.Core.LiveOps
{
    public class LiveOpsStatement
    {
        /// <summary>
        /// The last statement received, reset by the engine layer at start-up
        /// </summary>
        public static LiveOpsStatement last;
    }
}
