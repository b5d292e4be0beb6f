/*
 * Exercises the save layer through its public calls. PlayerPrefs-backed entries are written, then
 * read back by a fresh instance after StandInPlayer.Reset clears the in-memory prefs. A Steam
 * cloud wrapper falls back to a PlayerPrefs backup when Steam is unavailable. Entries are
 * addressed by a single key or by a collection plus key, and the two forms never alias. Missing,
 * deleted or unreadable entries come back as the caller's fallback, a null object or a timestamp
 * of -1.
 */
using System.Collections.Generic;
using ObveRa.Platforms.Steam;
using ObveRa.Save;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class SaveTests : EngineTest
    {
        /// <summary>
        /// Stored as a whole object, so the round trip checks that both a string and a nested list
        /// survive serialisation.
        /// </summary>
        class Slot
        {
            public string Name;
            public List<int> Laps;
        }

        [Fact]
        public void PlayerPrefs_save_survives_a_restart_with_its_data_and_timestamp()
        {
            var save = new PlayerPrefsSaveSystem();
            Await(save.Initialize());
            Await(save.SaveAsync("runs", "host", new Slot { Name = "Ada", Laps = new List<int> { 3, 1 } }));
            // Taken before the restart, so the later comparison proves the timestamp is persisted
            // with the entry and not recomputed on load.
            long written = Await(save.GetTimestampAsync("runs", "host"));

            // A restart drops the in-memory prefs; the entry must come back from the file.
            StandInPlayer.Reset();
            var again = new PlayerPrefsSaveSystem();
            var slot = Await(again.LoadAsync<Slot>("runs", "host"));

            Assert.Equal("Ada", slot.Name);
            Assert.Equal(new[] { 3, 1 }, slot.Laps);
            Assert.True(written > 0);
            Assert.Equal(written, Await(again.GetTimestampAsync("runs", "host")));
            // The collection form and the key form are different entries.
            Assert.Equal(-1, Await(again.GetTimestampAsync("host")));
        }

        [Fact]
        public void PlayerPrefs_delete_removes_the_entry_and_a_corrupt_entry_reads_as_missing()
        {
            var save = new PlayerPrefsSaveSystem();
            Await(save.SaveAsync("volume", 0.5f));
            Await(save.DeleteAsync("volume"));
            // After a delete the key reads as missing, so the fallback 0.8 comes back rather than
            // the saved 0.5.
            Assert.Equal(0.8f, Await(save.LoadAsync("volume", 0.8f)));
            Assert.Equal(-1, Await(save.GetTimestampAsync("volume")));

            // Raw text placed directly in PlayerPrefs bypasses the serialiser; loading broken must
            // still give the fallback 7 rather than throw.
            PlayerPrefs.SetString("gm_broken", "{not json");
            Assert.Equal(7, Await(save.LoadAsync("broken", 7)));

            // Data that no longer converts to the asked type reads as the caller's fallback.
            Await(save.SaveAsync("laps", "three"));
            Assert.Equal(3, Await(save.LoadAsync("laps", 3)));
        }

        [Fact]
        public void SteamCloud_without_Steam_keeps_the_save_in_its_local_backup_marked_for_upload()
        {
            // Built with 0 and initialised, yet not available in the test process; every assert
            // below depends on that.
            var steam = new SteamSystem(0);
            Await(steam.Initialize());
            Assert.False(steam.IsAvailable);
            // The PlayerPrefs system passed in becomes the cloud system's local backup, reached
            // later through Local.
            var cloud = new SteamCloudSaveSystem(steam, new PlayerPrefsSaveSystem());
            Await(cloud.Initialize());
            Await(cloud.SaveAsync("slot1", new Slot { Name = "Bo", Laps = new List<int> { 2 } }));

            StandInPlayer.Reset();
            var again = new SteamCloudSaveSystem(new SteamSystem(0), new PlayerPrefsSaveSystem());
            var slot = Await(again.LoadAsync<Slot>("slot1"));

            Assert.Equal("Bo", slot.Name);
            // The write never reached the cloud, so the backup keeps it marked for the next upload.
            Assert.True(Await(again.Local.GetTimestampAsync("saves", "slot1__pending")) >= 0);

            // Delete must clear both the saved entry and its pending-upload marker, as the two
            // asserts after it check.
            Await(again.DeleteAsync("slot1"));
            Assert.Null(Await(again.LoadAsync<Slot>("slot1")));
            Assert.Equal(-1, Await(again.Local.GetTimestampAsync("saves", "slot1__pending")));
        }
    }
}
