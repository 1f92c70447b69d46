/*
 * Tests the launcher's launch rules: rewriting the client config file, passing arguments to the
 * client, update checks that fail, refusing bad page messages, and gating Play behind a finished
 * download. Each test gets its own random temp folder through _folder. The page tests work against
 * a prepared install through Install and PageSession and read replies after a Mark position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NORBEZA.Omega.Managers;
using Xunit;

namespace NorbeRen.Tests
{
    public class LaunchRulesTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own random temp folder.
        /// </summary>
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        /// <summary>
        /// The log is written to its own temp file outside _folder, so Dispose's recursive delete
        /// does not remove it.
        /// </summary>
        private readonly LoggingManager _log = new LoggingManager(Path.GetTempFileName());

        public void Dispose() => Directory.Delete(_folder, true);

        private string ConfigPath => Path.Combine(_folder, ConfigOptionsReader.ConfigFileName);

        [Fact]
        public void ConfigOptions_gets_the_server_on_every_op_and_bugtrap_only_when_given()
        {
            // No config file exists yet, and the test expects this call not to create one even
            // with bugtrap values given.
            GameProcessManager.UpdateConfigFileStatic("127.0.0.1", "4000", _folder, "127.0.0.2", "9", "dumps");
            Assert.False(File.Exists(ConfigPath));

            // One op has an old ip and one has no attributes, so the test can check that both get
            // overwritten.
            File.WriteAllText(ConfigPath, "<config_options><op ip=\"old\" /><op /></config_options>");
            GameProcessManager.UpdateConfigFileStatic("127.0.0.1", "4000", _folder);
            string noBugTrap = File.ReadAllText(ConfigPath);
            // Splitting on the expected element and subtracting one counts its occurrences: two
            // ops give three pieces, so 2.
            Assert.Equal(2, noBugTrap.Split(new[] { "<op ip=\"127.0.0.1\" port=\"4000\" />" }, StringSplitOptions.None).Length - 1);
            Assert.DoesNotContain("BUGTRAP", noBugTrap);

            // A null ip and a null folder come out as empty attributes while port 9 is kept, so
            // one bugtrap value is enough to write the element.
            GameProcessManager.UpdateConfigFileStatic("127.0.0.1", "4000", _folder, null, "9", null);
            Assert.Contains("<BUGTRAP ip=\"\" port=\"9\" folder=\"\" />", File.ReadAllText(ConfigPath));
        }

        [Fact]
        public async Task Client_arguments_keep_spaces_quotes_and_empty_values()
        {
            Install.LayClient(_folder);
            // Environment variables are process-wide, so this value stays set for any later test
            // in the same run.
            Environment.SetEnvironmentVariable("NORBEZA_CLIENT_SECONDS", "0");
            var states = new List<bool>();
            var game = new GameProcessManager(_log, _folder);
            // The event may be raised on another thread, so every access to states takes the same
            // lock as the wait below.
            game.OnGameStateChanged += running => { lock (states) states.Add(running); };

            // The last argument is an empty string and must still reach the client as its own
            // argument.
            Assert.True(await game.StartGameProcess("127.0.0.1", "4000", "NorbezaClient.exe", new[] { "plain", "two words", "say \"hi\"", "" }));

            // The client log puts each argument in brackets, which shows that the space, the inner
            // quotes and the empty value each arrive as one argument.
            Assert.Contains("arg: [plain]\narg: [two words]\narg: [say \"hi\"]\narg: []\n", File.ReadAllText(Path.Combine(_folder, "client.log")));
            // The list is polled because the exit notification can come after the await returns,
            // and exactly one true followed by one false is expected.
            Assert.True(Install.WaitUntil(() => { lock (states) return states.SequenceEqual(new[] { true, false }); }));
        }

        [Fact]
        public async Task Update_check_reports_a_missing_branch_config_or_manifest()
        {
            // With no branch config set, the first check is expected to report
            // error_loading_branch_config.
            Install.Reset();
            var versions = new VersionManager(_log, new LanguageManager(_log), Path.Combine(_folder, "version.json"));
            var statuses = new List<string>();
            versions.OnStatusUpdate += statuses.Add;
            bool downloadRequired = false;
            versions.OnDownloadRequired += (a, b, c, d) => downloadRequired = true;

            await versions.CheckForUpdatesAsync();
            versions.SetBranchConfig(new BranchConfig { BranchId = "nope", BranchDownloadLink = "http://127.0.0.1:18765/nope/files/" });
            await versions.CheckForUpdatesAsync();

            // Each check reports checking_updates first and then its own error, four statuses in
            // this order.
            Assert.Equal(new[] { "checking_updates", "error_loading_branch_config", "checking_updates", "error_branch_manifest_not_found" }, statuses);
            Assert.False(downloadRequired);
        }

        [Fact]
        public void Page_requests_are_refused_when_invalid()
        {
            using (var page = new PageSession())
            {
                // Mark records the current reply position so that LinesSince only reads replies to
                // the messages below.
                int mark = page.Mark();
                // This startGame has no ip or port, and it must not lead to a gameStateChange or a
                // client.log.
                page.Send("{\"action\":\"startGame\",\"status\":\"online\",\"branch\":\"main\"}");
                // Neither a file URL nor an empty URL may be opened; the missing open.log confirms
                // this.
                page.Send("{\"action\":\"openExternalUrl\",\"url\":\"file:///etc/passwd\"}");
                page.Send("{\"action\":\"openExternalUrl\",\"url\":\"\"}");
                page.Ask("{\"action\":\"changeLanguage\",\"language\":\"XX\"}", "{\"action\":\"languageChangeError\",\"error\":\"Language 'XX' is not supported.\"");
                page.Ask("{\"action\":\"setBranchConfig\",\"jsonContent\":\"branch: test\"}", "{\"action\":\"branchConfigResponse\",\"branchConfig\":null}");

                Assert.DoesNotContain(page.LinesSince(mark), line => line.Contains("gameStateChange"));
                Assert.False(File.Exists(Install.PathOf("open.log")));
                Assert.False(File.Exists(Install.PathOf("client.log")));
                // After the unsupported language code, the first line of SystemEnv.txt must still
                // read LANGUAGE = 0;.
                Assert.Equal("LANGUAGE = 0;", File.ReadAllLines(Install.PathOf("user/SystemEnv.txt")).First());
            }
        }

        [Fact]
        public void Play_downloads_first_when_out_of_sync_and_blocks_while_downloading_or_without_client()
        {
            const string start = "{\"action\":\"startGame\",\"ip\":\"127.0.0.1\",\"port\":\"50200\",\"status\":\"online\",\"branch\":\"main\"}";
            using (var page = new PageSession(ownProcess: true))
            {
                // Changing the local version from 1.0.1 to 0.9 puts the install out of sync, so
                // the first start has to download.
                File.WriteAllText(Install.PathOf("version.json"), File.ReadAllText(Install.PathOf("version.json")).Replace("\"1.0.1\"", "\"0.9\""));
                int mark = page.Mark();
                page.Send(start);
                page.WaitFor("\"action\":\"downloadStarted\"", mark);
                // A second start while the download runs gets the complete_update_to_play warning
                // instead of launching.
                page.Send(start);
                page.WaitFor("\"action\":\"showWarning\",\"messageKey\":\"complete_update_to_play\"", mark);
                page.WaitFor("\"action\":\"downloadComplete\",\"success\":true", mark);
                // After the download, version.json holds 1.0.1 again.
                Assert.Contains("\"version\":\"1.0.1\"", File.ReadAllText(Install.PathOf("version.json")));

                // Once the client is removed, start answers norbezaNotFoundError.
                File.Delete(Install.PathOf("NorbezaClient.exe"));
                page.Ask(start, "\"action\":\"norbezaNotFoundError\"");
                // mark was taken before the download, so no gameStateChange is allowed anywhere in
                // the test.
                Assert.DoesNotContain(page.LinesSince(mark), line => line.Contains("gameStateChange"));
            }
        }
    }
}
