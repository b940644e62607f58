/*
 * Writes a string dictionary to one file under the persistent data path by serializing it to JSON,
 * zipping it and optionally encrypting it; loading reverses those steps. After each save during
 * play, a coroutine hosted by the ChimeraLoader singleton waits two seconds, rereads the file and
 * compares MD5 hashes with the text that was written. On a mismatch it raises an event and saves
 * again, up to a limit tracked by a counter that persists across saves. Debug snapshots use a
 * static list of snapshot infos, loaded lazily from a JSON database file, and each snapshot is
 * stored as its own .snap file holding the raw save text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Chimera.Core;
using Chimera.Core.Serialization;
using Chimera.Core.Security;
using UnityEngine;
using System.Security.Cryptography;
using System.Linq;

namespace Chimera.Unity.Serialization
{
    public class KoDiskSaveDestination : ISaveDestination, IDebugSaveUtility
    {
        /*
        * Events
        */
        ///  parameter: expectedHash: byte[]    The expected hash of the save
        ///  parameter: actualHash: byte[]      The actual hash of the save
        ///  parameter: attemptNumber: int      The number of attempts made. It starts at 0, meaning this attempt was the first
        ///  parameter: maximumAttempts: int    The ultimate number of reattempts. This is determined by maximumResaveAttempts on KoDiskSaveDestination.
        public const string SAVE_VALIDATION_FAILED = "saveValidationFailed";

        /// <summary>
        /// Parameter names sent with SAVE_VALIDATION_FAILED; in the dispatch call each one is
        /// followed by its value.
        /// </summary>
        public const string EVENT_KEY_EXPECTED_HASH = "expectedHash";
        public const string EVENT_KEY_ACTUAL_HASH = "actualHash";
        public const string EVENT_KEY_ATTEMPT_NUMBER = "attemptNumber";
        public const string EVENT_KEY_MAXIMUM_ATTEMPTS = "maximumAttempts";

        /// <summary>
        /// When false, Save starts no validation coroutine, so no failure events or automatic
        /// resaves happen either.
        /// </summary>
        public bool validateSave = true;

        /// <summary>
        /// This is the maximum amount of reattempts allowed. By this we mean that if this is set to one, only one save will attempted
        /// to be resaved before giving up.
        /// </summary>
        public int maximumResaveAttempts = 3;
        /// <summary>
        /// Counts consecutive failed validations and is reset only by a successful one, so failures
        /// from separate Save calls add up. With maximumResaveAttempts 3, failures report attempts
        /// 0, 1 and 2 and resave with the counter at 1, 2 and 3; the fourth failure reports 3,
        /// raises the counter to 4 and gives up.
        /// </summary>
        private int resaveAttemptNumber = 0;

        public SaveContainerType saveContainerType
        {
            get
            {
                return SaveContainerType.Container;
            }
        }

        /// <summary>
        /// Handle to the pending validation; Save stops any previous one before starting a new one,
        /// so only one check runs at a time.
        /// </summary>
        private Coroutine validationCoroutine;

        /// <summary>
        /// Static, so it is shared by every instance. It stays null until LoadSnapshotDataFromDisk
        /// fills it, which each snapshot method that uses the list calls first.
        /// </summary>
        private static List<KoSaveSnapshotInfo> snapshots;

        public static string snapshotDirectory
        {
            get { return string.Format("{0}/SaveSnapshots/", Application.persistentDataPath); }
        }

        public static string snapshotDatabasePath
        {
            get { return string.Format("{0}/snapshot.db", Application.persistentDataPath); }
        }

        /// <summary>
        /// Gets the file path to save to and load from on disk.
        /// </summary>
        /// <returns></returns>
        public static string GetSavePath()
        {
            // Editor sessions use an "editor-" prefixed file name, so they read and write a
            // different file from player builds.
            StringBuilder path = new StringBuilder();

            //we always have the persistentDataPath
            path.Append(Application.persistentDataPath);
            path.Append('/');

            if (Application.isEditor)
            {
                path.Append("editor-");
            }

            path.Append("quavarel-save.kem");

            return path.ToString();
        }

        /// <summary>
        /// Saves the data to disk
        /// </summary>
        /// <param name="data">key/value data to save out</param>
        public void Save(Dictionary<string, string> data)
        {
            // Declared outside the try so the finally block can pass the text that was produced to
            // validation.
            string saveSource = null;
            try
            {
                // The order is JSON, then zip, then encrypt; Load undoes it as decrypt, unzip,
                // deserialize, so the two must stay mirrored.
                saveSource = KoTextTools.jsonSerializer.Serialize(data, false);
                saveSource = KoTextTools.Zip(saveSource);

                if (KoCryptography.encryptor != null)
                {
                    saveSource = KoCryptography.encryptor.Encrypt(saveSource);
                }

                File.WriteAllText(GetSavePath(), saveSource);
            }
            catch (Exception e)
            {
                // Errors are only logged. The finally block still starts validation, which then
                // finds a missing or mismatched file and counts it as a failure.
                KoLogger.LogException(e);
            }
            finally
            {
                // Validation needs a running MonoBehaviour to host the coroutine, so it only
                // happens in play mode when the loader singleton exists.
                if (validateSave && Application.isPlaying && KoSingletonBehaviour<ChimeraLoader>.Exists)
                {
                    if (validationCoroutine != null)
                    {
                        KoSingletonBehaviour<ChimeraLoader>.Get.StopCoroutine(validationCoroutine);
                        validationCoroutine = null;
                    }

                    // The original dictionary is passed along so that a failed check can call
                    // Save(data) again.
                    validationCoroutine = KoSingletonBehaviour<ChimeraLoader>.Get.StartCoroutine(ValidateSaveCoroutine(data, saveSource));
                }
            }

        }

        /// <summary>
        /// Loads the save data from disk
        /// </summary>
        /// <returns>The data that was saved out</returns>
        public Dictionary<string, string> Load()
        {
            // Stays null when the file is missing or empty, or when decrypting, unzipping or
            // parsing fails; callers receive null in each of those cases.
            Dictionary<string, string> saveData = null;

            string saveSource = null;

            string saveFilePath = GetSavePath();

            // A missing file returns null without any log message; only an empty file logs a
            // warning.
            if (File.Exists(saveFilePath))
            {
                saveSource = File.ReadAllText(saveFilePath);

                if (!string.IsNullOrEmpty(saveSource))
                {
                    try
                    {
                        if (KoCryptography.decryptor != null)
                        {
                            saveSource = KoCryptography.decryptor.Decrypt(saveSource);
                        }

                        saveSource = KoTextTools.Unzip(saveSource);


                        saveData = KoTextTools.jsonSerializer.Deserialize<Dictionary<string, string>>(saveSource);

                    }
                    catch (Exception e)
                    {
                        KoLogger.LogException(e);

                        KoLogger.LogError("Serialization", "[KoDiskSaveDestination] Unable to deserialize save");
                        //well /shrug we can't recover this data 
                    }
                }
                else
                {
                    KoLogger.LogWarning("Serialization", "[KoDiskSaveDestination] No save to load");
                }
            }

            return saveData;
        }


        /// <summary>
        /// Clears all save data
        /// </summary>
        public void ClearSaveData()
        {
            string saveFilePath = GetSavePath();

            if (File.Exists(saveFilePath))
            {
                File.Delete(saveFilePath);
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the text Save produced, waits two seconds of real time
        /// (unaffected by Time.timeScale), then hashes the UTF-8 bytes of the file's text as read
        /// back. The outcome is decided in the finally block.
        /// </summary>
        private IEnumerator ValidateSaveCoroutine(Dictionary<string, string> data, string expectedSaveSource)
        {
            byte[] expectedHash = null;
            byte[] actualHash = null;
            bool wasHashSuccessful = false;

            MD5 md5 = null;
            try
            {
                md5 = MD5.Create();
                expectedHash = md5.ComputeHash(Encoding.UTF8.GetBytes(expectedSaveSource));
                // This yield sits in a try that has only a finally. C# forbids yield return inside
                // a try that has a catch, which is why the reread below is wrapped in its own
                // nested try.
                yield return new WaitForSecondsRealtime(2);

                try
                {
                    // ReadAllText throws if the file is missing; the catch logs the exception and
                    // leaves actualHash null.
                    string savedSaveSource = File.ReadAllText(GetSavePath());
                    if (savedSaveSource != null)
                    {
                        actualHash = md5.ComputeHash(Encoding.UTF8.GetBytes(savedSaveSource));
                    }
                    else
                    {
                        KoLogger.LogError("Serialization", string.Format("[KoDiskSaveDestination] ValidatateSaveCoroutine: Was unable to load saved data for validation"));
                    }
                }
                catch (Exception e)
                {
                    KoLogger.LogException(e);
                }

                // A null actualHash leaves wasHashSuccessful false, so the finally block treats it
                // as a failed validation.
                if (actualHash == null)
                {
                    KoLogger.LogError("Serialization", string.Format("[KoDiskSaveDestination] ValidatateSaveCoroutine: Unable to compute hash of local save"));
                }
                else if (actualHash.Length != expectedHash.Length)
                {
                    KoLogger.LogError("Serialization", string.Format("[KoDiskSaveDestination] ValidatateSaveCoroutine: The actual hashes length ({0}) does not match the expected hashes length ({1})", actualHash.Length, expectedHash.Length));
                }
                else
                {
                    wasHashSuccessful = expectedHash.SequenceEqual(actualHash);

                    if (!wasHashSuccessful)
                    {
                        // BitConverter.ToString formats bytes as hyphen-separated hex pairs, for
                        // example "0A-1B-2C".
                        var expectedString = BitConverter.ToString(expectedHash);
                        var actualString = BitConverter.ToString(actualHash);
                        KoLogger.LogError("Serialization", string.Format("[KoDiskSaveDestination] ValidatateSaveCoroutine: The actual hash did not match the expected hash.\nActual: {0}\nExpected: {1}", actualString, expectedString));
                    }
                }

                md5 = null;
            }
            finally
            {
                // Every path that did not set wasHashSuccessful to true counts as a failure here.
                // That includes an exception thrown while computing the expected hash, because
                // finally runs before the exception propagates.
                if (!wasHashSuccessful)
                {
                    // The attempt number is sent before it is incremented, so the first failure
                    // reports 0; actualHash may be null.
                    KoEvents.DispatchEventWithNamedParameters(SAVE_VALIDATION_FAILED
                    , EVENT_KEY_EXPECTED_HASH, expectedHash
                    , EVENT_KEY_ACTUAL_HASH, actualHash
                    , EVENT_KEY_ATTEMPT_NUMBER, resaveAttemptNumber
                    , EVENT_KEY_MAXIMUM_ATTEMPTS, maximumResaveAttempts);

                    resaveAttemptNumber++;

                    // Save starts a new validation coroutine, so the chain continues until a check
                    // succeeds or the counter passes the limit.
                    if (resaveAttemptNumber <= maximumResaveAttempts)
                    {
                        Save(data);
                    }
                    else
                    {
                        KoLogger.LogError("Serialization", string.Format("[KoDiskSaveDestination] ValidatateSaveCoroutine: Maximum resave attempt reached. Giving up"));
                    }
                }
                else
                {
                    resaveAttemptNumber = 0; //this file is valid, we can reset the attempt counter
                    KoLogger.Log("Serialization", "[KoDiskSaveDestination] Successfully validated local save");
                }
            }
        }

        #region IDebugSaveUtility
        /// <summary>
        /// Loads the database on first use, then returns a read-only view of the shared list, which
        /// reflects later additions and removals.
        /// </summary>
        IList<KoSaveSnapshotInfo> IDebugSaveUtility.GetSaveSnapshots()
        {
            //load database
            if (snapshots == null)
            {
                LoadSnapshotDataFromDisk();
            }

            return snapshots.AsReadOnly();
        }

        /// <summary>
        /// Registers the info if its id is new, saves the current game state through the save
        /// system, copies the resulting file's text into a .snap export with a timestamp, and then
        /// rewrites the database.
        /// </summary>
        void IDebugSaveUtility.SaveSnapshot(KoSaveSnapshotInfo snapshotInfo)
        {
            if (snapshots == null)
            {
                LoadSnapshotDataFromDisk();
            }

            // If an info with the same id is already listed, the list keeps the older object,
            // while the .snap file written below stores the passed one.
            if (GetSnapshotWithID(snapshotInfo.id) == null)
            {
                snapshots.Add(snapshotInfo);
            }

            // Save writes the file synchronously before it is read back below; its validation runs
            // separately as a coroutine.
            KoSavingContext context = KoSaveSystem.GetOrConstruct().CollectAndPopulateSavingContext();

            Save(context.database);

            var snapshotFileInfo = new FileInfo(GetSavePath());

            if (snapshotFileInfo.Exists)
            {
                var fileContents = File.ReadAllText(snapshotFileInfo.FullName);

                var path = GetSnapshotPath(snapshotInfo);
                var snapshotInfoOnDiskFile = new FileInfo(path);

                if (!snapshotInfoOnDiskFile.Directory.Exists)
                {
                    snapshotInfoOnDiskFile.Directory.Create();
                }

                // Set after the info was added to the list. The info is a reference type (it is
                // compared with null), so a newly added entry carries this timestamp into the
                // database written below.
                snapshotInfo.lastTimeSaved = DateTime.Now;

                KoSaveSnapshotExport snapshotExport = new KoSaveSnapshotExport();
                snapshotExport.snapshotInfo = snapshotInfo;
                // Stores the UTF-8 bytes of the saved text, which is the zipped and possibly
                // encrypted form rather than the dictionary itself.
                snapshotExport.rawContent =Encoding.UTF8.GetBytes(fileContents);
                File.WriteAllText(path, KoTextTools.jsonSerializer.Serialize(snapshotExport, true));
            }
            else
            {
                KoLogger.LogError("Serialization", "[IDebugSaveUtility] Unable to save snapshot, could not load save file");
            }

            // Runs even when the copy failed, so an info can be listed without a .snap file;
            // LoadSnapshot then logs that the snapshot has not been written to disk.
            SaveSnapshotDatabaseToDisk();
        }

        /// <summary>
        /// Takes a named lock on the save system, overwrites the save file with the snapshot
        /// contents and then quits the application. The lock is not released here.
        /// </summary>
        void IDebugSaveUtility.LoadSnapshot(string snapshotID)
        {
            if (snapshots == null)
            {
                LoadSnapshotDataFromDisk();
            }

            var snapshotInfo = GetSnapshotWithID(snapshotID);

            if (snapshotInfo != null)
            {
                KoSingletonBase<KoSaveSystem>.GetOrConstruct().saveLock.Lock(new NamedLock("LoadingSnapshot"));

                var saveFileInfo = new FileInfo(GetSavePath());

                string path = GetSnapshotPath(snapshotInfo);

                if (File.Exists(path))
                {
                    var rawFileContents = File.ReadAllText(path);
                    byte[] bytes = null;

                    try
                    {
                        // A parse failure or a null result leaves bytes null, and the whole file
                        // is then written back as legacy raw save text.
                        bytes = KoTextTools.jsonSerializer.Deserialize<KoSaveSnapshotExport>(rawFileContents).rawContent;
                    }
                    catch (Exception e)
                    {
                        KoLogger.LogException(e);
                    }

                    if (bytes != null)
                    {
                        /*restore new exported format*/
                        File.WriteAllBytes(saveFileInfo.FullName, bytes);
                    }
                    else
                    {
                        /* legacy support */
                        File.WriteAllText(saveFileInfo.FullName, rawFileContents);
                        KoLogger.LogWarningFormat("Serialization", "[IDebugSaveUtility] The loaded snapshot \"{0}\" is using the legacy format and does not include metadata. This is harmless as the data was still loaded", snapshotID);
                    }

                    Application.Quit();
                }
                else
                {
                    KoLogger.LogError("Serialization", $"[IDebugSaveUtility] Unable to load snapshot, snapshot has not been written to disk `{snapshotID}`");
                }
            }
            else
            {
                KoLogger.LogError("Serialization", $"[IDebugSaveUtility] Unable to load snapshot, could not find snapshot `{snapshotID}`");
            }
        }

        /// <summary>
        /// List.Remove matches by Equals, so the passed info must equal a listed one to leave the
        /// list; the .snap file is deleted by id either way.
        /// </summary>
        void IDebugSaveUtility.DeleteSnapshot(KoSaveSnapshotInfo snapshot)
        {
            if (snapshots == null)
            {
                LoadSnapshotDataFromDisk();
            }

            if (snapshot != null)
            {
                snapshots.Remove(snapshot);

                var path = GetSnapshotPath(snapshot);

                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                SaveSnapshotDatabaseToDisk();
            }
        }

        /// <summary>
        /// Returns null when the file does not exist. If the file parses as an export, that export
        /// is returned; otherwise the raw file bytes are wrapped with the passed info. The shared
        /// list is not read or changed.
        /// </summary>
        KoSaveSnapshotExport IDebugSaveUtility.GetRawSnapshotData(KoSaveSnapshotInfo snapshot)
        {
            KoSaveSnapshotExport snapshotExport = null;
            string path = GetSnapshotPath(snapshot);

            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                //as legacy support we attempt to create a export object on this raw data
                //if it fails we do not move forward
                snapshotExport = new KoSaveSnapshotExport();
                snapshotExport.snapshotInfo = snapshot;
                snapshotExport.rawContent = File.ReadAllBytes(path);

                try
                {
                    var rawString = Encoding.UTF8.GetString(snapshotExport.rawContent);
                    var verifiedRawExport = KoTextTools.jsonSerializer.Deserialize<KoSaveSnapshotExport>(rawString);

                    if (verifiedRawExport != null)
                    {
                        snapshotExport = verifiedRawExport;
                    }
                }
                catch
                {

                }
            }

            return snapshotExport;
        }

        /// <summary>
        /// Does nothing unless the export, its content and its info are all non-null. Writes the
        /// .snap file, replaces any listed info that has the same id, and saves the database.
        /// </summary>
        void IDebugSaveUtility.AddRawSnapshotData(KoSaveSnapshotExport snapshotExport)
        {
            if (snapshotExport != null && snapshotExport.rawContent != null && snapshotExport.snapshotInfo != null)
            {
                if (snapshots == null)
                {
                    LoadSnapshotDataFromDisk();
                }

                string path = GetSnapshotPath(snapshotExport.snapshotInfo);
                var snapInfoOnDiskFile = new FileInfo(path);
                if (!snapInfoOnDiskFile.Directory.Exists)
                {
                    snapInfoOnDiskFile.Directory.Create();
                }

                var rawExportData = KoTextTools.jsonSerializer.Serialize(snapshotExport, true);
                File.WriteAllText(path, rawExportData);

                var existingInfo = GetSnapshotWithID(snapshotExport.snapshotInfo.id);

                if (existingInfo != null)
                {
                    snapshots.Remove(existingInfo);
                }

                snapshots.Add(snapshotExport.snapshotInfo);

                SaveSnapshotDatabaseToDisk();
            }
        }

        /// <summary>
        /// Does nothing while the list has never been loaded, so a database file that was never
        /// read is not overwritten.
        /// </summary>
        private void SaveSnapshotDatabaseToDisk()
        {
            if (snapshots != null)
            {
                File.WriteAllText(snapshotDatabasePath, KoTextTools.jsonSerializer.Serialize(snapshots, true));
            }
        }

        /// <summary>
        /// A database that cannot be parsed is replaced by an empty list in memory. The next
        /// database write then drops those entries, although their .snap files remain on disk.
        /// </summary>
        private void LoadSnapshotDataFromDisk()
        {
            var path = snapshotDatabasePath;

            if (File.Exists(path))
            {
                try
                {
                    snapshots = KoTextTools.jsonSerializer.Deserialize<List<KoSaveSnapshotInfo>>(File.ReadAllText(path));
                }
                catch (Exception e)
                {
                    KoLogger.LogException(e);
                    snapshots = new List<KoSaveSnapshotInfo>();
                }
            }
            else
            {
                snapshots = new List<KoSaveSnapshotInfo>();
            }
        }

        /// <summary>
        /// The file name depends only on the id, so infos that share an id share one .snap file.
        /// </summary>
        private string GetSnapshotPath(KoSaveSnapshotInfo snapshot)
        {
            return string.Format("{0}/{1}.snap", snapshotDirectory, snapshot.id);
        }

        /// <summary>
        /// Linear search returning the first info whose id matches, or null. It needs snapshots to
        /// be non-null, which is why every caller loads the database first.
        /// </summary>
        private KoSaveSnapshotInfo GetSnapshotWithID(string snapshotID)
        {
            KoSaveSnapshotInfo foundSnapshot = null;

            for (int i = 0; i < snapshots.Count; i++)
            {
                if (snapshots[i].id == snapshotID)
                {
                    foundSnapshot = snapshots[i];
                    break;
                }
            }

            return foundSnapshot;
        }
        #endregion
    }
}
