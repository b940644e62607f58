namespace Chimera.Core
{
    /// <summary>
    /// A singleton of a plain class, constructed on first use
    /// </summary>
    public abstract class KoSingletonBase<T> where T : KoSingletonBase<T>, new()
    {
        public static T instance;

        public static T GetOrConstruct()
        {
            if (instance == null)
            {
                instance = new T();
            }

            return instance;
        }
    }
}
