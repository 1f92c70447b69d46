using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace NORBEZA.Omega.Managers
{
    /// <summary>
    /// The game language, kept as "LANGUAGE = n;" in user/SystemEnv.txt, n being the code's index
    /// in <see cref="SupportedLanguages"/>.
    /// </summary>
    public class LanguageManager
    {
        /// <summary>
        /// Order matters: the stored number is the position, so e.g. "LANGUAGE = 1;" means PT.
        /// Inserting or reordering codes changes what saved files mean.
        /// </summary>
        private static readonly string[] SupportedLanguages = { "EN", "PT", "ES", "FR", "DE" };
        private readonly LoggingManager _loggingManager;
        private readonly string _systemEnvPath;

        public LanguageManager(LoggingManager loggingManager)
        {
            _loggingManager = loggingManager ?? throw new ArgumentNullException(nameof(loggingManager));
            _systemEnvPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "user", "SystemEnv.txt");
            // Runs inside the constructor after the initializer set EN, so CurrentLanguage starts
            // as the saved language when the file has a valid one.
            RefreshLanguage();
        }

        public string CurrentLanguage { get; private set; } = "EN";

        public bool IsLanguageSupported(string languageCode)
        {
            return IndexOf(languageCode) >= 0;
        }

        public bool SetLanguage(string languageCode)
        {
            int index = IndexOf(languageCode);
            if (index < 0)
                return false;

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_systemEnvPath));
                // All other lines of the file are written back unchanged.
                var lines = File.Exists(_systemEnvPath) ? File.ReadAllLines(_systemEnvPath).ToList() : new List<string>();
                string languageLine = $"LANGUAGE = {index};";
                // Only the first line starting with LANGUAGE is replaced; the check is
                // case-sensitive. Without one, the new line goes at the top.
                int existing = lines.FindIndex(line => line.Trim().StartsWith("LANGUAGE"));
                if (existing >= 0)
                    lines[existing] = languageLine;
                else
                    lines.Insert(0, languageLine);

                File.WriteAllLines(_systemEnvPath, lines);
                // Set only after the write succeeds, so a failed write leaves the language as it
                // was.
                CurrentLanguage = SupportedLanguages[index];
                _loggingManager.LogInfo("Language set to " + CurrentLanguage);
                return true;
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error writing LANGUAGE to SystemEnv.txt", ex);
                return false;
            }
        }

        /// <summary>
        /// Reads LANGUAGE from SystemEnv.txt again; a missing file or value keeps the current language.
        /// </summary>
        public void RefreshLanguage()
        {
            try
            {
                if (!File.Exists(_systemEnvPath))
                    return;

                foreach (string line in File.ReadAllLines(_systemEnvPath))
                {
                    Match match = Regex.Match(line, @"^\s*LANGUAGE\s*=\s*(\d+)");
                    // The first valid LANGUAGE line wins. An out-of-range index is skipped, and
                    // digits too large for int fail TryParse.
                    if (match.Success && int.TryParse(match.Groups[1].Value, out int index) && index < SupportedLanguages.Length)
                    {
                        CurrentLanguage = SupportedLanguages[index];
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error reading LANGUAGE from SystemEnv.txt", ex);
            }
        }

        private static int IndexOf(string languageCode)
        {
            // Trimmed and case-insensitive, so " pt " matches PT; null matches nothing.
            return Array.FindIndex(SupportedLanguages, code => string.Equals(code, languageCode?.Trim(), StringComparison.OrdinalIgnoreCase));
        }
    }
}
