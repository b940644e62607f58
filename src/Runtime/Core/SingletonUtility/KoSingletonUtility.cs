using Chimera.Core;

namespace Chimera.Unity
{
    public static class KoSingletonUtility
    {
        /// <summary>
        /// Registers a singleton with the SDK: one that is an IEventListener starts receiving KoEvents
        /// </summary>
        /// <param name="singleton"></param>
        public static void RegisterSingleton(object singleton)
        {
            if (singleton is IEventListener)
            {
                KoEvents.AddListener(singleton as IEventListener);
            }
        }
    }
}
