/*
 * Exercises LydKontroll against the current user's registry, the Settings1 user settings and the
 * device list MMDeviceEnumerator.Devices, which the helpers fill. A lock (MuteAlle) is expected to
 * mute active render sessions, copy the live audio settings key to Backup and persist which
 * sessions were already muted. An unlock (UnmuteAlle) gives those flags back and clears
 * StateSaved. Constructing LydKontroll while StateSaved is still true copies Backup back over the
 * live key. Every test starts and ends with the same cleanup, so no state carries over between
 * them.
 */
using CoreAudioApi;
using Microsoft.Win32;
using System;
using System.Linq;
using Xunit;

// Mono's registry, the user settings and the stand-in's device list are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoundBreak.Tests
{
    public class LydKontrollTests : IDisposable
    {
        /// <summary>
        /// The live audio settings key that a lock copies to Backup and that a start after an
        /// unanswered lock overwrites from Backup.
        /// </summary>
        const string PropertyStore = "Software\\Microsoft\\Internet Explorer\\LowRegistry\\Audio\\PolicyConfig\\PropertyStore";
        const string Backup = "Software\\SoundBreak\\Backup";

        public LydKontrollTests()
        {
            // Cleaning up before each test as well as after it means a run that stopped midway
            // cannot leave keys, devices or settings behind for the next test.
            Dispose();
        }

        public void Dispose()
        {
            // Passing false lets the delete go ahead quietly when the key does not exist yet.
            Registry.CurrentUser.DeleteSubKeyTree(PropertyStore, false);
            Registry.CurrentUser.DeleteSubKeyTree("Software\\SoundBreak", false);
            MMDeviceEnumerator.Devices.Clear();
            // Reset puts StateSaved back to its default of False, so no test starts with a pending
            // snapshot.
            Settings1.Default.Reset();
        }

        static AudioSessionControl Session(string id, bool mute, AudioSessionState state = AudioSessionState.AudioSessionStateActive)
        {
            return new AudioSessionControl(id, state, mute);
        }

        static MMDevice Device(EDataFlow dataFlow, params AudioSessionControl[] sessions)
        {
            // The device is active so it passes the state mask in EnumerateAudioEndPoints; adding
            // it to the shared list is what makes it visible to LydKontroll.
            var device = new MMDevice(dataFlow, EDeviceState.DEVICE_STATE_ACTIVE, sessions);
            MMDeviceEnumerator.Devices.Add(device);
            return device;
        }

        [Fact]
        public void StartupCopiesBackupOverAudioSettings()
        {
            using (var backup = Registry.CurrentUser.CreateSubKey(Backup))
            using (var live = Registry.CurrentUser.CreateSubKey(PropertyStore))
            {
                backup.SetValue("text", "from backup");
                backup.SetValue("number", 7, RegistryValueKind.DWord);
                backup.CreateSubKey("device").SetValue("blob", new byte[] { 1, 2 }, RegistryValueKind.Binary);
                live.SetValue("text", "live");
                live.SetValue("extra", "kept");
            }
            // The last lock had no unlock, as when the program ended while the session was locked.
            Settings1.Default.StateSaved = true;

            // With StateSaved true, the constructor alone performs the restore.
            new LydKontroll();

            using (var live = Registry.CurrentUser.OpenSubKey(PropertyStore))
            {
                Assert.Equal("from backup", live.GetValue("text"));
                // The copy must keep each value's kind, so 7 stays a DWord rather than becoming a
                // string.
                Assert.Equal(RegistryValueKind.DWord, live.GetValueKind("number"));
                Assert.Equal(7, live.GetValue("number"));
                Assert.Equal(new byte[] { 1, 2 }, live.OpenSubKey("device").GetValue("blob"));
                Assert.Equal(RegistryValueKind.Binary, live.OpenSubKey("device").GetValueKind("blob"));
                // A value found only in the live key survives, so the restore writes over existing
                // values instead of replacing the whole key.
                Assert.Equal("kept", live.GetValue("extra"));
            }

            // Once the backup is given back, or a lock had its unlock, the backup is stale and a
            // start leaves later changes alone.
            using (var live = Registry.CurrentUser.OpenSubKey(PropertyStore, true))
            {
                live.SetValue("text", "changed after start");
            }
            var lydKontroll = new LydKontroll();
            lydKontroll.MuteAlle();
            // The lock copies the changed live key to Backup and the unlock sets StateSaved to
            // false, so the next constructor performs no restore.
            lydKontroll.UnmuteAlle();
            using (var live = Registry.CurrentUser.OpenSubKey(PropertyStore, true))
            {
                // The unlock leaves the registry alone; only the session mute flags are given
                // back.
                Assert.Equal("changed after start", live.GetValue("text"));
                live.SetValue("text", "changed after unlock");
            }

            new LydKontroll();

            using (var live = Registry.CurrentUser.OpenSubKey(PropertyStore))
            {
                Assert.Equal("changed after unlock", live.GetValue("text"));
            }
        }

        [Fact]
        public void LockMutesRenderSessionsAndBacksUpAudioSettings()
        {
            using (var live = Registry.CurrentUser.CreateSubKey(PropertyStore))
            {
                live.CreateSubKey("device").SetValue("volume", "high");
            }
            var playing = Session("playing", false);
            var muted = Session("muted", true);
            var expired = Session("expired", false, AudioSessionState.AudioSessionStateExpired);
            var second = Session("second", false);
            var microphone = Session("microphone", false);
            Device(EDataFlow.eRender, playing, muted, expired);
            Device(EDataFlow.eRender, second);
            Device(EDataFlow.eCapture, microphone);

            new LydKontroll().MuteAlle();

            Assert.True(playing.SimpleAudioVolume.Mute);
            Assert.True(muted.SimpleAudioVolume.Mute);
            Assert.True(second.SimpleAudioVolume.Mute);
            // The expired session is skipped, and so is the capture device's session below, so
            // only active sessions on render devices get muted.
            Assert.False(expired.SimpleAudioVolume.Mute);
            Assert.False(microphone.SimpleAudioVolume.Mute);
            using (var backup = Registry.CurrentUser.OpenSubKey(Backup))
            {
                Assert.Equal("high", backup.OpenSubKey("device").GetValue("volume"));
            }
        }

        [Fact]
        public void LockPersistsWhichSessionsWereMuted()
        {
            Device(EDataFlow.eRender, Session("playing", false), Session("muted", true));
            var lydKontroll = new LydKontroll();

            lydKontroll.MuteAlle();

            // A fresh Settings1 reads what was saved, not the in-memory Default, so this shows
            // MuteAlle saved the settings.
            var saved = new Settings1();
            Assert.True(saved.StateSaved);
            // Only "muted" is recorded, because "playing" was unmuted when the lock came.
            Assert.Equal(new[] { "muted" }, saved.MuteSettings.Cast<string>());

            lydKontroll.UnmuteAlle();

            Assert.False(new Settings1().StateSaved);
        }

        [Fact]
        public void UnlockRestoresFlagsFromFirstLock()
        {
            var playing = Session("playing", false);
            var muted = Session("muted", true);
            var device = Device(EDataFlow.eRender, playing, muted);
            var lydKontroll = new LydKontroll();

            lydKontroll.MuteAlle();
            // The second lock must keep the first snapshot. If it took a new one, "playing", which
            // is muted by then, would be recorded and would stay muted after the unlock.
            lydKontroll.MuteAlle();
            var late = Session("late", true);
            device.AudioSessionManager.Sessions.Add(late);
            lydKontroll.UnmuteAlle();

            Assert.False(playing.SimpleAudioVolume.Mute);
            Assert.True(muted.SimpleAudioVolume.Mute);
            // "late" is missing from the snapshot, so the unlock clears its mute flag.
            Assert.False(late.SimpleAudioVolume.Mute);

            // The unlock cleared the snapshot, so the next lock takes a fresh one.
            playing.SimpleAudioVolume.Mute = true;
            lydKontroll.MuteAlle();
            lydKontroll.UnmuteAlle();
            // The fresh snapshot records "playing" as muted, so the unlock keeps it muted.
            Assert.True(playing.SimpleAudioVolume.Mute);
        }

        [Fact]
        public void UnlockWithoutLockChangesNoFlag()
        {
            var muted = Session("muted", true);
            Device(EDataFlow.eRender, muted);

            // With no snapshot saved, the unlock does not treat every session as unmuted, and
            // "muted" keeps its flag.
            new LydKontroll().UnmuteAlle();

            Assert.True(muted.SimpleAudioVolume.Mute);
        }
    }
}
