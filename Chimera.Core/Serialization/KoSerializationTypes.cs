using System;
using System.Collections.Generic;

namespace Chimera.Core.Serialization
{
    public interface IJsonSerializer
    {
        string Serialize(object obj, bool pretty);
        T Deserialize<T>(string text);
    }

    public enum SaveContainerType
    {
        Container,
    }

    /// <summary>
    /// Where the save system writes the game's key/value data
    /// </summary>
    public interface ISaveDestination
    {
        SaveContainerType saveContainerType { get; }
        void Save(Dictionary<string, string> data);
        Dictionary<string, string> Load();
        void ClearSaveData();
    }

    /// <summary>
    /// Debug tools to keep snapshots of the save and restore them
    /// </summary>
    public interface IDebugSaveUtility
    {
        IList<KoSaveSnapshotInfo> GetSaveSnapshots();
        void SaveSnapshot(KoSaveSnapshotInfo snapshotInfo);
        void LoadSnapshot(string snapshotID);
        void DeleteSnapshot(KoSaveSnapshotInfo snapshot);
        KoSaveSnapshotExport GetRawSnapshotData(KoSaveSnapshotInfo snapshot);
        void AddRawSnapshotData(KoSaveSnapshotExport snapshotExport);
    }

    public class KoSaveSnapshotInfo
    {
        public string id;
        public DateTime lastTimeSaved;
    }

    /// <summary>
    /// A snapshot with the raw content of the save file it holds
    /// </summary>
    public class KoSaveSnapshotExport
    {
        public KoSaveSnapshotInfo snapshotInfo;
        public byte[] rawContent;
    }

    /// <summary>
    /// The data collected for one save
    /// </summary>
    public class KoSavingContext
    {
        public Dictionary<string, string> database;
    }
}
