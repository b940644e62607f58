using System.Collections.Generic;
using System.Linq;

namespace Chimera.Core.Serialization
{
    /// <summary>
    /// A named holder of a lock
    /// </summary>
    public class NamedLock
    {
        public readonly string name;

        public NamedLock(string name)
        {
            this.name = name;
        }
    }

    /// <summary>
    /// Locked while any NamedLock holds it
    /// </summary>
    public class KoLock
    {
        readonly List<NamedLock> m_holders = new List<NamedLock>();

        public bool isLocked
        {
            get { return m_holders.Count > 0; }
        }

        public void Lock(NamedLock namedLock)
        {
            m_holders.Add(namedLock);
        }
    }

    /// <summary>
    /// Holds the game's key/value data and saves it to the save destination
    /// </summary>
    public class KoSaveSystem : KoSingletonBase<KoSaveSystem>
    {
        /// <summary>
        /// While locked Save writes nothing
        /// </summary>
        public readonly KoLock saveLock = new KoLock();

        public Dictionary<string, string> database;

        readonly ISaveDestination m_destination;

        public KoSaveSystem()
        {
            m_destination = KoInstanceImporter.defaultActivator.ImportAll<ISaveDestination>(typeof(KoSaveSystem)).FirstOrDefault();
            database = m_destination?.Load() ?? new Dictionary<string, string>();
        }

        public KoSavingContext CollectAndPopulateSavingContext()
        {
            return new KoSavingContext()
            {
                database = new Dictionary<string, string>(database)
            };
        }

        public void Save()
        {
            if (saveLock.isLocked)
            {
                KoLogger.LogWarning("Serialization", "[KoSaveSystem] Saving is locked, nothing was saved");
                return;
            }

            m_destination?.Save(CollectAndPopulateSavingContext().database);
        }
    }
}
