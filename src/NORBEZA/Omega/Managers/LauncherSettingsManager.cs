using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace NORBEZA.Omega.Managers
{
    /// <summary>
    /// Launcher preferences and the chosen branch (build.yaml text), saved on each change to one
    /// file next to the exe and read back at start.
    /// </summary>
    public class LauncherSettingsManager
    {
        private const string SettingsFileName = "launcher_settings.json";
        private readonly LoggingManager _loggingManager;
        private readonly string _launcherUrl;
        private readonly string _settingsPath;
        private readonly StoredSettings _settings;

        [DataContract]
        private class StoredSettings
        {
            /// <summary>
            /// The default true applies only to new settings. DataContract deserialization skips
            /// field initializers, so a file lacking this key reads as false.
            /// </summary>
            [DataMember] public bool MinimizeToTrayOnPlay = true;
            [DataMember] public bool AudioMuted;
            [DataMember] public bool VideoDisabled;
            [DataMember] public string BranchConfig;
        }

        public LauncherSettingsManager(LoggingManager loggingManager, string launcherUrl)
        {
            _loggingManager = loggingManager ?? throw new ArgumentNullException(nameof(loggingManager));
            _launcherUrl = launcherUrl;
            _settingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SettingsFileName);
            // A missing or unreadable file gives defaults, and the next change overwrites it.
            _settings = Load() ?? new StoredSettings();
        }

        public bool MinimizeToTrayOnPlay
        {
            get => _settings.MinimizeToTrayOnPlay;
            // Every setter saves at once. A failed save is only logged, and the value stays in
            // memory.
            set { _settings.MinimizeToTrayOnPlay = value; Save(); }
        }

        public bool AudioMuted
        {
            get => _settings.AudioMuted;
            set { _settings.AudioMuted = value; Save(); }
        }

        public bool VideoDisabled
        {
            get => _settings.VideoDisabled;
            set { _settings.VideoDisabled = value; Save(); }
        }

        /// <summary>
        /// Keeps build.yaml text as the branch; anything else is refused.
        /// </summary>
        public bool SaveBranchConfig(string content)
        {
            // Refused content leaves the stored branch unchanged and returns false.
            if (!BuildYamlResolver.IsBuildYamlContent(content))
                return false;

            _settings.BranchConfig = content;
            return Save();
        }

        /// <summary>
        /// Returns the saved build.yaml text exactly as stored, or null.
        /// </summary>
        public string GetBranchConfigJson()
        {
            return _settings.BranchConfig;
        }

        public void ClearBranchConfig()
        {
            _settings.BranchConfig = null;
            Save();
        }

        /// <summary>
        /// The saved branch, else the production branch named by the site's build.yaml; null when
        /// it can't be resolved.
        /// </summary>
        public BranchConfig GetBranchConfig()
        {
            try
            {
                string yaml = _settings.BranchConfig;
                // With no saved branch, build.yaml is downloaded from the launcher site on every
                // call; the result is neither cached nor saved.
                if (string.IsNullOrWhiteSpace(yaml))
                {
                    using (var client = new WebClient())
                    {
                        client.Headers.Add("User-Agent", "NorbeRenLauncher/1.0");
                        yaml = client.DownloadString((_launcherUrl ?? "").TrimEnd('/') + "/" + BuildYamlResolver.BuildYamlFileName);
                    }
                }

                return BuildYamlResolver.ResolveFromBuildYaml(yaml);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Could not resolve the branch config", ex);
                return null;
            }
        }

        private StoredSettings Load()
        {
            try
            {
                if (!File.Exists(_settingsPath))
                    return null;

                using (var stream = File.OpenRead(_settingsPath))
                {
                    return (StoredSettings)new DataContractJsonSerializer(typeof(StoredSettings)).ReadObject(stream);
                }
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Could not read " + SettingsFileName + "; using defaults", ex);
                return null;
            }
        }

        private bool Save()
        {
            try
            {
                // File.Create replaces the whole file with the current settings each time.
                using (var stream = File.Create(_settingsPath))
                {
                    new DataContractJsonSerializer(typeof(StoredSettings)).WriteObject(stream, _settings);
                }
                return true;
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Could not save " + SettingsFileName, ex);
                return false;
            }
        }
    }
}
