/*
 * Mutes every non-expired audio session on every active playback device, then later puts each
 * session's earlier mute flag back. Before the first mute it stores each session's flag in memory.
 * It also saves the identifiers of already-muted sessions and a saved flag in application
 * settings, and copies a per-user audio policy registry tree into a backup key. On construction,
 * if the saved flag is still set, the backup tree is copied back over the live key. One lock
 * serializes mute and unmute, and _originalStateSaved links them: unmute restores flags only after
 * a mute has taken a snapshot.
 */
using CoreAudioApi;
using System;
using System.Collections.Generic;

namespace SoundBreak
{
    public class LydKontroll
    {
        /// <summary>
        /// True from the first MuteAlle that took a snapshot until the next UnmuteAlle, so repeated
        /// mutes keep that first snapshot.
        /// </summary>
        bool _originalStateSaved;

        /// <summary>
        /// Maps each session identifier to its mute flag at snapshot time; the whole dictionary is
        /// replaced on each snapshot.
        /// </summary>
        IDictionary<string, bool> _originalMuteState = new Dictionary<string, bool>();
        /// <summary>
        /// Serializes MuteAlle and UnmuteAlle when session switch events arrive close together.
        /// </summary>
        object _lock = new object();

        public LydKontroll()
        {
            _restoreRegistrySettings();
        }

        public void MuteAlle()
        {
            lock (_lock)
            {
                // A snapshot taken after sessions were already muted would record every session as
                // muted, so it is taken only once per mute cycle.
                if (!_originalStateSaved)
                {
                    _saveOriginalMuteState();
                }

                foreach (var session in _getActiveSessions())
                {
                    session.SimpleAudioVolume.Mute = true;
                }
            }
        }

        public void UnmuteAlle()
        {
            lock (_lock)
            {
                if (_originalStateSaved)
                {
                    foreach (var session in _getActiveSessions())
                    {
                        // Sessions missing from the snapshot, such as one started after the lock,
                        // end up unmuted; a session that was muted before the lock stays muted.
                        session.SimpleAudioVolume.Mute = _originalMuteState.ContainsKey(session.SessionIdentifier) ? _originalMuteState[session.SessionIdentifier] : false;
                    }
                }

                // Cleared even when no snapshot exists, so the next mute takes a fresh one; Reset
                // returns the settings, StateSaved included, to their defaults.
                _originalStateSaved = false;
                Settings1.Default.Reset();
            }
        }

        private void _saveOriginalMuteState()
        {
            _backupCurrentRegistrySettings();

            _originalMuteState = new Dictionary<string, bool>();
            // Only the identifiers of already-muted sessions are stored, so an unmuted session is
            // shown by its absence.
            Settings1.Default.MuteSettings = new System.Collections.Specialized.StringCollection();
            foreach (var session in _getActiveSessions())
            {
                _originalMuteState[session.SessionIdentifier] = session.SimpleAudioVolume.Mute;

                if (session.SimpleAudioVolume.Mute)
                {
                    Settings1.Default.MuteSettings.Add(session.SessionIdentifier);
                }
            }
            _originalStateSaved = true;
            Settings1.Default.StateSaved = true;
            // Saving here lets the next startup see StateSaved and restore the registry backup.
            Settings1.Default.Save();
        }

        /// <summary>
        /// Recursively copies every value, keeping its kind and leaving environment-variable
        /// strings unexpanded, plus every subkey, creating subkeys as needed. Values of the same
        /// name in dst are overwritten, and values that exist only in dst are left alone.
        /// </summary>
        static void CopyTo(Microsoft.Win32.RegistryKey src, Microsoft.Win32.RegistryKey dst)
        {
            foreach (string valueName in src.GetValueNames())
            {
                dst.SetValue(valueName, src.GetValue(valueName, null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames), src.GetValueKind(valueName));
            }
            foreach (string subKeyName in src.GetSubKeyNames())
            {
                using (var srcsubkey = src.OpenSubKey(subKeyName))
                using (var dstsubkey = dst.CreateSubKey(subKeyName))
                {
                    CopyTo(srcsubkey, dstsubkey);
                }
            }
        }

        private void _backupCurrentRegistrySettings()
        {
            // Any exception, including a missing source key, is swallowed, so muting goes ahead
            // even when no backup was made.
            try
            {
                var audioSettingsKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Internet Explorer\\LowRegistry\\Audio\\PolicyConfig\\PropertyStore");

                // Each level of the path is checked and created in turn before Backup is opened
                // for writing.
                if (Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software") == null)
                {
                    Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software");
                }
                if (Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\SoundBreak") == null)
                {
                    Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\SoundBreak");
                }
                if (Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\SoundBreak\\Backup") == null)
                {
                    Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\SoundBreak\\Backup");
                }

                var backupKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\SoundBreak\\Backup", true);

                using (audioSettingsKey)
                using (backupKey)
                {
                    CopyTo(audioSettingsKey, backupKey); // kopier fra audioSettingsKey til backupKey
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs from the constructor and, when the last lock had no unlock, copies its backup back
        /// over the live audio settings at startup and clears the saved state.
        /// </summary>
        private void _restoreRegistrySettings()
        {
            try
            {
                if (!Settings1.Default.StateSaved)
                {
                    return;
                }

                // Opened writable because the backup is copied into it.
                var audioSettingsKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Internet Explorer\\LowRegistry\\Audio\\PolicyConfig\\PropertyStore", true);

                var backupKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\SoundBreak\\Backup");

                using (audioSettingsKey)
                using (backupKey)
                {
                    CopyTo(backupKey, audioSettingsKey); // kopier fra backupKey til audioSettingsKey
                }
                Settings1.Default.Reset();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds a new list from a fresh enumerator on each call, so sessions created since the
        /// previous call are included.
        /// </summary>
        private static IEnumerable<AudioSessionControl> _getActiveSessions()
        {
            List<AudioSessionControl> activeSessions = new List<AudioSessionControl>();

            var deviceEnumerator = new MMDeviceEnumerator();
            var devices = deviceEnumerator.EnumerateAudioEndPoints(EDataFlow.eRender, EDeviceState.DEVICE_STATE_ACTIVE);

            for (int i = 0; i < devices.Count; i++)
            {
                var device = devices[i];
                for (int j = 0; j < device.AudioSessionManager.Sessions.Count; j++)
                {
                    var session = device.AudioSessionManager.Sessions[j];
                    // Active and inactive sessions are both kept; only expired ones are skipped.
                    if (session.State != AudioSessionState.AudioSessionStateExpired)
                    {
                        activeSessions.Add(session);
                    }
                }
            }

            return activeSessions;
        }
    }
}
