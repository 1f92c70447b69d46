/*
 * Runs each launcher job end to end through PageSession: messages go in as the page would send
 * them, and the tests wait for the launcher's replies and then check the files it left, comparing
 * with the CDN copies and saved settings. Most tests start from a reset install after its first
 * update; sessions with fresh: false reuse what the previous one left.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using NORBEZA.Omega.Managers;
using Xunit;

namespace NorbeRen.Tests
{
    /// <summary>
    /// One test a job of JOBS.md, each through a launcher started as its entry point starts it.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void Start_shows_the_page_with_a_token_then_version_and_settings()
        {
            using (var page = new PageSession())
            {
                // The first line written is the page URL: the local server with a numeric ts and a
                // 64-character lower-case hex token.
                string url = page.LinesSince(0).First();
                Assert.Matches(@"^http://127\.0\.0\.1:18765/\?ts=\d+&token=[0-9a-f]{64}$", url);
                page.WaitFor("\"action\":\"versionInfo\"");
                Assert.True(page.Launcher.MainVisible);
                Assert.Contains("Game Launcher Started", File.ReadAllText(Install.PathOf("logs/launcher.log")));

                // An exception uncaught on the UI thread must end up in launcher.log.
                page.Launcher.RaiseUnhandledUiException("unhandled on the UI thread");
                Assert.True(Install.WaitUntil(() => File.ReadAllText(Install.PathOf("logs/launcher.log")).Contains("unhandled on the UI thread")));
            }
        }

        [Fact]
        public void Update_on_start_downloads_the_branch_files_then_starts_ready()
        {
            using (var page = new PageSession())
            {
                page.WaitFor("\"action\":\"downloadStarted\"");
                // By the time the session is ready the first update is done, so each installed
                // file must match its CDN copy under main/files by MD5.
                foreach (var file in new[] { "data/world.dat", "data/maps/map01.dat", "sound/bgm.dat" })
                    Assert.Equal(Install.CdnMd5("main/files/" + file), Install.Md5(file));
                string local = File.ReadAllText(Install.PathOf("version.json"));
                Assert.Contains("\"version\":\"1.0.1\"", local);
                Assert.Contains("\"versionCode\":\"101\"", local);
            }

            // A second session on the same folder must check for updates, reach ready and download
            // nothing.
            using (var page = new PageSession(fresh: false))
            {
                page.WaitFor("\"status\":\"checking_updates\"");
                // The mark is the last checking_updates line, so ready must come after the check.
                page.WaitFor("\"status\":\"game_ready_to_play\"", page.LinesSince(0).ToList().FindLastIndex(l => l.Contains("checking_updates")));
                Assert.DoesNotContain(page.LinesSince(0), line => line.Contains("downloadStarted"));
            }
        }
    
        [Fact]
        public void Start_refuses_a_second_launcher_process()
        {
            using (new PageSession())
            {
                // A second launcher in the same folder; only its log line shows that it refused to
                // run.
                var second = Process.Start(new ProcessStartInfo("mono", "NorbeRen.exe") { WorkingDirectory = Install.Dir, UseShellExecute = false });
                try
                {
                    // The second launcher replaces launcher.log as it starts: a file not there yet is "not yet".
                    Assert.True(Install.WaitUntil(() =>
                    {
                        try
                        {
                            return File.ReadAllText(Install.PathOf("logs/launcher.log")).Contains("Game Launcher is already running");
                        }
                        catch (IOException)
                        {
                            return false;
                        }
                    }));
                }
                finally
                {
                    second.Kill();
                }
            }
        }

        [Fact]
        public void Play_starts_the_client_with_the_manifest_arguments_and_server_config()
        {
            // Its own process, the form the harness uses where the launcher must find its own exe
            // path.
            using (var page = new PageSession(ownProcess: true))
            {
                int mark = page.Mark();
                page.Send("{\"action\":\"startGame\",\"ip\":\"127.0.0.1\",\"port\":\"50200\",\"status\":\"online\",\"branch\":\"main\"}");
                // isGameRunning turns true when the client starts and false after it exits.
                page.WaitFor("\"isGameRunning\":true", mark);
                page.WaitFor("\"isGameRunning\":false", mark);

                string log = File.ReadAllText(Install.PathOf("client.log"));
                // The arguments come from the branch manifest, and the op line carries the ip and
                // port sent with startGame.
                Assert.Contains("arg: [DBOO]\narg: [-branch]\narg: [Omega Main]\n", log);
                Assert.Contains("<op ip=\"127.0.0.1\" port=\"50200\" />", log);
                Assert.Contains("<BUGTRAP ip=\"127.0.0.1\" port=\"50300\" folder=\"crashdumps\" />", log);
                // After the game ends the launcher comes back from the tray.
                Assert.True(Install.WaitUntil(() => File.ReadAllText(Install.PathOf("logs/launcher.log")).Contains("Launcher restored from system tray")));
            }
        }

        [Fact]
        public void Repair_replaces_damaged_and_missing_files()
        {
            using (var page = new PageSession())
            {
                // One file damaged and one deleted; repair must bring both back to their CDN
                // contents.
                File.WriteAllText(Install.PathOf("data/world.dat"), "damaged");
                File.Delete(Install.PathOf("sound/bgm.dat"));

                page.Ask("{\"action\":\"repairGameFiles\"}", "\"action\":\"downloadComplete\",\"success\":true");

                Assert.Equal(Install.CdnMd5("main/files/data/world.dat"), Install.Md5("data/world.dat"));
                Assert.Equal(Install.CdnMd5("main/files/sound/bgm.dat"), Install.Md5("sound/bgm.dat"));
            }
        }

        [Fact]
        public void Branch_from_build_yaml_resolves_the_cdn_data_and_is_kept()
        {
            using (var page = new PageSession())
            {
                // jsonContent is build YAML with uri: test; configOptions.xml then gets that
                // branch's server port and crash dump folder.
                page.Ask("{\"action\":\"setBranchConfig\",\"jsonContent\":\"# testers\\nuri: test\\n\"}", "\"BranchId\":\"test\",\"BranchName\":\"Test\"");
                string config = File.ReadAllText(Install.PathOf("configOptions.xml"));
                Assert.Contains("<op ip=\"127.0.0.1\" port=\"50210\" />", config);
                Assert.Contains("folder=\"crashdumps-test\"", config);

                // A separate settings manager reads what was saved, with the port and download
                // link resolved for branch test.
                var saved = new LauncherSettingsManager(new LoggingManager(Path.GetTempFileName()), "http://127.0.0.1:18765").GetBranchConfig();
                Assert.Equal(("test", "50210", "http://127.0.0.1:18765/test/files/"), (saved.BranchId, saved.ServerPort, saved.BranchDownloadLink));

                // Empty content clears the branch config, and the saved one falls back to main.
                page.Ask("{\"action\":\"setBranchConfig\",\"jsonContent\":\"\"}", "\"branchConfig\":null");
                Assert.Equal("main", new LauncherSettingsManager(new LoggingManager(Path.GetTempFileName()), "http://127.0.0.1:18765").GetBranchConfig().BranchId);

                int mark = page.Mark();
                page.Send("{\"action\":\"selectBranchConfigFile\"}");
                // CloseForm is retried until a form titled Select Branch is open, then closes it
                // as its close box would.
                Assert.True(Install.WaitUntil(() => page.Launcher.CloseForm("Select Branch")));
                page.WaitFor("\"action\":\"branchConfigFileSelected\",\"success\":false,\"error\":\"cancelled\"", mark);
                page.Send("{\"action\":\"closeLauncher\"}");
                // The launcher must still close normally after the dialog was dismissed.
                Assert.True(Install.WaitUntil(() => page.Exited), "closeLauncher after the file dialog did not end the launcher");
            }
        }

        [Fact]
        public void Language_is_written_to_SystemEnv_and_reported()
        {
            using (var page = new PageSession())
            {
                // Choosing PT writes LANGUAGE = 1 to user/SystemEnv.txt.
                page.Ask("{\"action\":\"changeLanguage\",\"language\":\"PT\"}", "\"action\":\"languageChanged\",\"language\":\"PT\"");
                Assert.Contains("LANGUAGE = 1;", File.ReadAllLines(Install.PathOf("user/SystemEnv.txt")));
                // Checking FR leaves the current language at PT.
                page.Ask("{\"action\":\"checkLanguageAvailability\",\"language\":\"FR\"}", "\"isAvailable\":true,\"language\":\"FR\"");
                page.Ask("{\"action\":\"getCurrentLanguage\"}", "{\"action\":\"currentLanguageResponse\",\"language\":\"PT\"}");
            }
        }

        [Fact]
        public void Game_settings_are_written_to_SystemEnv_and_outside_changes_sent_again()
        {
            using (var page = new PageSession())
            {
                page.Send("{\"action\":\"setWindowMode\",\"windowMode\":2}");
                page.Send("{\"action\":\"setResolution\",\"resolution\":\"1280x720\"}");
                // Both settings are sent without waiting; getGameSettings must then report them
                // together.
                page.Ask("{\"action\":\"getGameSettings\"}", "\"windowMode\":2,\"resolution\":\"1280x720\"");
                var lines = File.ReadAllLines(Install.PathOf("user/SystemEnv.txt"));
                Assert.Contains("WINDOW_MODE = 2;", lines);
                Assert.Contains("VIDEO_WIDTH = 1280;", lines);
                Assert.Contains("VIDEO_HEIGHT = 720;", lines);

                System.Threading.Thread.Sleep(1500);
                int mark = page.Mark();
                // Rewriting SystemEnv.txt outside the launcher must make it send the new window
                // mode and resolution again.
                File.WriteAllText(Install.PathOf("user/SystemEnv.txt"), "LANGUAGE = 0;\nWINDOW_MODE = 1;\nVIDEO_WIDTH = 1024;\nVIDEO_HEIGHT = 768;\n");
                page.WaitFor("\"windowMode\":1,\"resolution\":\"1024x768\"", mark);
            }
        }

        [Fact]
        public void Launcher_settings_are_kept_across_restarts()
        {
            using (var page = new PageSession())
            {
                page.Send("{\"action\":\"setMinimizeToTray\",\"enabled\":false}");
                page.Send("{\"action\":\"setVideoDisabled\",\"disabled\":true}");
                page.Send("{\"action\":\"setAudioMuted\",\"muted\":true}");
                page.Ask("{\"action\":\"getAudioMuted\"}", "{\"action\":\"audioMutedResponse\",\"muted\":true}");
            }

            // A new manager reads the values saved on disk by the ended session.
            var settings = new LauncherSettingsManager(new LoggingManager(Path.GetTempFileName()), "http://127.0.0.1:18765");
            Assert.Equal((false, true, true), (settings.MinimizeToTrayOnPlay, settings.AudioMuted, settings.VideoDisabled));

            using (var page = new PageSession(fresh: false))
            {
                // The restarted launcher must apply the saved mute to the page and report all
                // three settings.
                page.WaitFor("applyAudioMutedState(true)");
                page.WaitFor("\"minimizeToTray\":false,\"audioMuted\":true,\"videoDisabled\":true");
            }
        }

        [Fact]
        public void Version_info_reports_local_and_server_versions()
        {
            using (var page = new PageSession())
            {
                // The whole line must match, so any changed field or field order fails.
                page.Ask("{\"action\":\"requestVersionInfo\"}",
                    "{\"action\":\"versionInfo\",\"localVersion\":\"1.0.1\",\"currentVersion\":\"1.0.1\",\"launcherVersion\":\"1.0.0.0\",\"currentLanguage\":\"EN\",\"minimizeToTray\":true,\"audioMuted\":false,\"videoDisabled\":false,\"isGameRunning\":false}");
            }
        }

        [Fact]
        public void Window_goes_to_the_tray_comes_back_from_its_menu_and_closes()
        {
            using (var page = new PageSession())
            {
                page.Send("{\"action\":\"minimizeLauncher\"}");
                // Minimizing hides the main form and shows the tray icon.
                Assert.True(Install.WaitUntil(() => !page.Launcher.MainVisible && page.Launcher.TrayIconVisible));

                // The menu item runs synchronously on the UI thread, so the form and icon can be
                // checked at once.
                page.Launcher.ClickTrayMenu("Maximize Launcher");
                Assert.True(page.Launcher.MainVisible);
                Assert.False(page.Launcher.TrayIconVisible);

                page.Send("{\"action\":\"closeLauncher\"}");
                Assert.True(Install.WaitUntil(() => page.Exited));
            }
        }

        [Fact]
        public void Open_hands_the_folder_to_Explorer_and_http_links_to_the_browser()
        {
            using (var page = new PageSession())
            {
                page.Send("{\"action\":\"openGameDirectory\"}");
                page.Send("{\"action\":\"openExternalUrl\",\"url\":\"https://example.org/news#latest\"}");
                // Reset puts stubs/bin first on PATH and points NORBEZA_OPEN_LOG at open.log; the
                // explorer.exe and xdg-open found there write each call to it, so two lines mean
                // both requests were handled.
                Assert.True(Install.WaitUntil(() => File.Exists(Install.PathOf("open.log")) && File.ReadAllLines(Install.PathOf("open.log")).Length == 2));
                var opened = File.ReadAllLines(Install.PathOf("open.log"));
                Assert.Contains("explorer.exe: " + Install.Dir, opened);
                Assert.Contains("xdg-open: https://example.org/news#latest", opened);
            }
        }
    }
}
