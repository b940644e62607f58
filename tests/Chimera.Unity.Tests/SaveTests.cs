/*
 * Exercises the disk save destination, the save system and debug snapshots through a running
 * engine started by StartGame. Each test starts a loader, writes to or tampers with the save file
 * under the engine's data path, then checks file contents, console output and recorded events,
 * often by running frames until a condition holds. Save data goes from a string dictionary to
 * compact JSON, then zip, then encryption when the cryptography hooks are set, into one file.
 * Snapshots copy that file to and from a snapshot directory, and ResetEngine between phases stands
 * for a fresh start that reads what the earlier phase left on disk.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Chimera.Core;
using Chimera.Core.Security;
using Chimera.Core.Serialization;
using Chimera.Unity.Serialization;
using UnityEngine;
using Xunit;

namespace Chimera.Unity.Tests
{
    public class SaveTests : EngineTest
    {
        /// <summary>
        /// Shared fixture of two string entries that loaded dictionaries are compared against; the
        /// disk test expects it serialized as the literal JSON with coins before level.
        /// </summary>
        static readonly Dictionary<string, string> m_data = new Dictionary<string, string>() { { "coins", "120" }, { "level", "7" } };

        /// <summary>
        /// Creates project settings, then starts the loader, so the autosave flags are in place
        /// before it runs; returns the loader so a test can destroy it to reach the save-on-destroy
        /// path.
        /// </summary>
        ChimeraLoader StartGame(bool autosave = false)
        {
            var settings = CreateSettings();
            // The chained assignment sets both flags from the one argument, so autosave on destroy
            // and on focus loss are always switched together in these tests.
            settings.automaticallySaveOnDestroy = settings.automaticallySaveOnFocusLost = autosave;
            return StartLoader();
        }

        [Fact]
        public void DiskSaveWritesZippedEncryptedJson()
        {
            StartGame();
            new KoDiskSaveDestination().Save(m_data);

            // Read back as a string because the decryptor takes the stored text directly; the next
            // assertion shows the plain key name is not visible in it.
            string saved = File.ReadAllText(KoDiskSaveDestination.GetSavePath());
            Assert.Equal(Path.Combine(dataPath, "quavarel-save.kem"), KoDiskSaveDestination.GetSavePath());
            Assert.DoesNotContain("coins", saved);
            // Decrypting then unzipping must give back the exact compact JSON, which pins the
            // on-disk order as JSON, then zip, then encrypt.
            Assert.Equal("{\"coins\":\"120\",\"level\":\"7\"}", KoTextTools.Unzip(KoCryptography.decryptor.Decrypt(saved)));
            Assert.Equal(m_data, new KoDiskSaveDestination().Load());
            // Validation runs over later frames rather than during Save, so the test pumps frames
            // until the success message appears.
            Assert.True(EngineHost.RunFramesUntil(() => console.Contains("Successfully validated local save")));

            // With both hooks cleared, saving skips encryption and the file holds only the zipped
            // JSON, as the next assertion compares.
            KoCryptography.encryptor = KoCryptography.decryptor = null;
            new KoDiskSaveDestination().Save(m_data);
            Assert.Equal(KoTextTools.Zip("{\"coins\":\"120\",\"level\":\"7\"}"), File.ReadAllText(KoDiskSaveDestination.GetSavePath()));

            // Clearing deletes the file itself, and Load on a missing file returns null instead of
            // throwing.
            new KoDiskSaveDestination().ClearSaveData();
            Assert.False(File.Exists(KoDiskSaveDestination.GetSavePath()));
            Assert.Null(new KoDiskSaveDestination().Load());

            // In the editor the file name gains an editor prefix and is joined with a forward
            // slash, keeping editor and player saves apart in the same folder.
            EngineHost.SetApplication(isEditor: true, persistentDataPath: dataPath);
            Assert.Equal(dataPath + "/editor-quavarel-save.kem", KoDiskSaveDestination.GetSavePath());
        }

        [Fact]
        public void UnreadableSaveLoadsNull()
        {
            StartGame();
            // Text that cannot be decoded makes Load return null and log a deserialize error,
            // while an empty file counts as no save at all and logs a different message.
            File.WriteAllText(KoDiskSaveDestination.GetSavePath(), "not a save");
            Assert.Null(new KoDiskSaveDestination().Load());
            Assert.Contains("[KoDiskSaveDestination] Unable to deserialize save", console);

            File.WriteAllText(KoDiskSaveDestination.GetSavePath(), "");
            Assert.Null(new KoDiskSaveDestination().Load());
            Assert.Contains("[KoDiskSaveDestination] No save to load", console);
        }

        [Fact]
        public void ValidationResavesAChangedFile()
        {
            StartGame();
            new KoDiskSaveDestination().Save(m_data);
            // Overwriting the file right after saving makes its content differ from what the
            // pending validation expects.
            File.WriteAllText(KoDiskSaveDestination.GetSavePath(), "changed meanwhile");

            // The failure event must not appear in the first 55 frames but must appear within the
            // next 10, so validation fires somewhere between frame 56 and frame 65 after the save.
            Assert.False(EngineHost.RunFramesUntil(() => EventCount(KoDiskSaveDestination.SAVE_VALIDATION_FAILED) > 0, 55));
            Assert.True(EngineHost.RunFramesUntil(() => EventCount(KoDiskSaveDestination.SAVE_VALIDATION_FAILED) > 0, 10));
            var parameters = KoEvents.eventHistory.Last().parameters;
            // Hashes travel as 16-byte arrays; the expected one belongs to the saved data and
            // differs from the hash of the overwritten file.
            Assert.Equal(16, ((byte[])parameters[KoDiskSaveDestination.EVENT_KEY_EXPECTED_HASH]).Length);
            Assert.NotEqual(parameters[KoDiskSaveDestination.EVENT_KEY_EXPECTED_HASH], parameters[KoDiskSaveDestination.EVENT_KEY_ACTUAL_HASH]);
            // Attempt numbering starts at zero with a default maximum of 3, and the resave after
            // the failed check restores the file so Load returns the original data.
            Assert.Equal(0, parameters[KoDiskSaveDestination.EVENT_KEY_ATTEMPT_NUMBER]);
            Assert.Equal(3, parameters[KoDiskSaveDestination.EVENT_KEY_MAXIMUM_ATTEMPTS]);
            Assert.Equal(m_data, new KoDiskSaveDestination().Load());
        }

        [Fact]
        public void ValidationGivesUpAfterTheMaximumResaves()
        {
            StartGame();
            // A directory sitting at the save path makes writing the file fail, so every resave
            // fails validation again until the limit is reached.
            Directory.CreateDirectory(KoDiskSaveDestination.GetSavePath());
            new KoDiskSaveDestination() { maximumResaveAttempts = 2 }.Save(m_data);

            Assert.True(EngineHost.RunFramesUntil(() => console.Contains("Maximum resave attempt reached")));
            // After the first recorded event, the attempt numbers run 0, 1, 2: with a maximum of 2
            // the destination reports three failures, counting from zero up to and including the
            // maximum, before giving up.
            Assert.Equal(new object[] { 0, 1, 2 }, KoEvents.eventHistory.Skip(1).Select(koEvent => koEvent.parameters[KoDiskSaveDestination.EVENT_KEY_ATTEMPT_NUMBER]).ToArray());
        }

        [Fact]
        public void SaveSystemAutosavesWhenTheSettingsSaySo()
        {
            var loader = StartGame(autosave: true);
            new KoDiskSaveDestination().Save(m_data);
            // The save system's database equals the dictionary just written, so constructing it
            // loads from the disk destination.
            var saveSystem = KoSaveSystem.GetOrConstruct();
            Assert.Equal(m_data, saveSystem.database);

            saveSystem.database["coins"] = "5";
            // Gaining focus does not save, so the file still holds 120; losing focus with autosave
            // on writes the in-memory 5, and destroying the loader writes 6.
            EngineHost.SendApplicationFocus(true);
            Assert.Equal("120", new KoDiskSaveDestination().Load()["coins"]);
            EngineHost.SendApplicationFocus(false);
            Assert.Equal("5", new KoDiskSaveDestination().Load()["coins"]);
            saveSystem.database["coins"] = "6";
            Object.Destroy(loader);
            Assert.Equal("6", new KoDiskSaveDestination().Load()["coins"]);

            // After a reset with autosave off, neither focus loss nor destroying the loader writes
            // the new value 7, so the file keeps 6.
            ResetEngine();
            loader = StartGame(autosave: false);
            saveSystem = KoSaveSystem.GetOrConstruct();
            saveSystem.database["coins"] = "7";
            EngineHost.SendApplicationFocus(false);
            Object.Destroy(loader);
            Assert.Equal("6", new KoDiskSaveDestination().Load()["coins"]);

            // Holding a named lock makes an explicit Save only log that saving is locked, leaving
            // the file at 6.
            saveSystem.saveLock.Lock(new NamedLock("test"));
            saveSystem.Save();
            Assert.Equal("6", new KoDiskSaveDestination().Load()["coins"]);
            Assert.Contains("Saving is locked", console);
        }

        [Fact]
        public void LoadedSnapshotIsTheSaveOfTheNextStart()
        {
            StartGame(autosave: true);
            KoSaveSystem.GetOrConstruct().database["coins"] = "10";
            // Snapshot operations are reached through the debug utility interface, which the disk
            // destination implements.
            IDebugSaveUtility snapshots = new KoDiskSaveDestination();
            // The snapshot captures coins at 10; the following save of 0 is what is on disk when
            // the snapshot gets loaded.
            snapshots.SaveSnapshot(new KoSaveSnapshotInfo() { id = "rich" });
            KoSaveSystem.instance.database["coins"] = "0";
            KoSaveSystem.instance.Save();

            // Loading a snapshot stops play, so it takes effect on the next start: after the reset
            // the save system reads the snapshot's 10 rather than 0.
            snapshots.LoadSnapshot("rich");
            Assert.False(Application.isPlaying);

            ResetEngine();
            StartGame();
            Assert.Equal("10", KoSaveSystem.GetOrConstruct().database["coins"]);
        }

        [Fact]
        public void SnapshotsAreListedDeletedExportedAndImported()
        {
            StartGame();
            IDebugSaveUtility snapshots = new KoDiskSaveDestination();
            snapshots.SaveSnapshot(new KoSaveSnapshotInfo() { id = "one" });
            snapshots.SaveSnapshot(new KoSaveSnapshotInfo() { id = "two" });
            // Loading an unknown id does not throw; it only logs a message naming the id.
            snapshots.LoadSnapshot("three");
            Assert.Contains("Unable to load snapshot, could not find snapshot `three`", console);

            ResetEngine();
            StartGame();
            // After a reset the snapshots are found again on disk and listed in the order one,
            // two.
            var listed = snapshots.GetSaveSnapshots();
            Assert.Equal(new[] { "one", "two" }, listed.Select(info => info.id));
            // The raw data of the first snapshot is kept so it can be imported again after the
            // data path moves.
            var export = snapshots.GetRawSnapshotData(listed[0]);
            snapshots.DeleteSnapshot(listed[1]);
            Assert.Equal(new[] { "one" }, snapshots.GetSaveSnapshots().Select(info => info.id));
            // Deleting removes the file named by the id with a snap extension under the snapshot
            // directory.
            Assert.False(File.Exists(KoDiskSaveDestination.snapshotDirectory + "/two.snap"));

            EngineHost.SetApplication(persistentDataPath: Path.Combine(dataPath, "elsewhere"));
            // Importing the exported data under the new data path lists one snapshot, and loading
            // it writes the exported bytes unchanged as the save file.
            snapshots.AddRawSnapshotData(export);
            Assert.Equal(new[] { "one" }, snapshots.GetSaveSnapshots().Select(info => info.id));
            snapshots.LoadSnapshot("one");
            Assert.Equal(export.rawContent, File.ReadAllBytes(KoDiskSaveDestination.GetSavePath()));

            // A snapshot file holding plain text is handled as the legacy format: its raw bytes
            // are that text in UTF-8, and loading copies it to the save file and logs a legacy
            // warning.
            File.WriteAllText(KoDiskSaveDestination.snapshotDirectory + "/one.snap", "legacy save");
            var legacy = snapshots.GetRawSnapshotData(listed[0]);
            Assert.Equal("legacy save", Encoding.UTF8.GetString(legacy.rawContent));
            snapshots.LoadSnapshot("one");
            Assert.Equal("legacy save", File.ReadAllText(KoDiskSaveDestination.GetSavePath()));
            Assert.Contains("The loaded snapshot \"one\" is using the legacy format", console);
        }
    }
}
