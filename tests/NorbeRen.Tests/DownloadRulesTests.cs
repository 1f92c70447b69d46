/*
 * Exercises the download rules: URL building from a branch's download link, checksum verification
 * of an install folder, the refusals an update run makes, which errors are retried, and a download
 * cancelled while the server stays silent. Each test gets its own temporary root with an install
 * folder inside, deleted in Dispose, and update runs report through the events that
 * NewDownloadManager collects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using NORBEZA.Omega.Managers;
using Xunit;

namespace NorbeRen.Tests
{
    public class DownloadRulesTests : IDisposable
    {
        /// <summary>
        /// Created per test, as xUnit builds a new instance for each; keeping _folder inside it
        /// lets a path point just outside the install folder.
        /// </summary>
        private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private readonly string _folder;
        private readonly LoggingManager _log = new LoggingManager(Path.GetTempFileName());

        public DownloadRulesTests() => _folder = Directory.CreateDirectory(Path.Combine(_root, "install")).FullName;

        public void Dispose() => Directory.Delete(_root, true);

        [Fact]
        public void Branch_urls_are_built_from_the_download_link()
        {
            // A link without a files segment gets the prefix appended, while a link ending in
            // /files/ is used as it is, minus the trailing slash.
            var plain = new BranchConfig { BranchDownloadLink = "https://cdn.example/main", GameFilesPrefix = "game" };
            var files = new BranchConfig { BranchDownloadLink = "https://cdn.example/main/files/", GameFilesPrefix = "game" };

            Assert.Equal("https://cdn.example/main/game", DownloadConfigManager.GetBaseDownloadUrl(plain));
            Assert.Equal("https://cdn.example/main/files", DownloadConfigManager.GetBaseDownloadUrl(files));
            // A link that already ends in the prefix does not get it twice.
            Assert.Equal("https://cdn.example/main/pkg", DownloadConfigManager.GetBaseDownloadUrl(new BranchConfig { BranchDownloadLink = "https://cdn.example/main/pkg/", GameFilesPrefix = "pkg" }));
            // From main/files/, version.json stays in files, data.json sits one level up in main,
            // and the launcher version file is looked for in launcher beside main.
            Assert.Equal("https://cdn.example/main/files/version.json", DownloadConfigManager.GetBranchVersionJsonUrl(files));
            Assert.Equal("https://cdn.example/main/data.json", DownloadConfigManager.GetBranchDataJsonUrl(files));
            Assert.Equal("https://cdn.example/launcher/launcher_version.txt", DownloadConfigManager.GetLauncherVersionUrl(files));
            // Only a URL ending in version.json maps to a data.json; any other file name gives
            // null.
            Assert.Equal("https://cdn.example/main/data.json", DownloadConfigManager.ResolveDataJsonUrlFromVersionJsonUrl("https://cdn.example/main/files/version.json"));
            Assert.Null(DownloadConfigManager.ResolveDataJsonUrlFromVersionJsonUrl("https://cdn.example/main/files/data.json"));
            Assert.Throws<ArgumentNullException>(() => DownloadConfigManager.GetBaseDownloadUrl(null));
            Assert.Throws<ArgumentException>(() => DownloadConfigManager.GetBranchVersionJsonUrl(new BranchConfig { BranchDownloadLink = " " }));
        }

        [Fact]
        public async Task Verification_passes_good_and_skipped_files_and_fails_the_rest()
        {
            // good.dat matches its entry, wrong.dat has other content, short.dat has the right
            // content but a listed size one byte larger, and outside.dat lies beside the install
            // folder rather than in it.
            File.WriteAllText(Path.Combine(_folder, "good.dat"), "good");
            File.WriteAllText(Path.Combine(_folder, "wrong.dat"), "changed");
            File.WriteAllText(Path.Combine(_folder, "short.dat"), "good");
            File.WriteAllText(Path.Combine(_root, "outside.dat"), "good");
            // good.dat must pass, so this is the hash its content is checked against; it is listed
            // upper-cased, so the comparison must ignore case.
            const string goodMd5 = "755f85c2723bb39381c7379a604160d8";
            var checksums = new Dictionary<string, (string md5, long size, string url)>
            {
                ["good.dat"] = (goodMd5.ToUpperInvariant(), 4, null),
                ["version.json"] = ("anything", 1, null),
                ["patch.tmp"] = ("anything", 1, null),
                ["wrong.dat"] = (goodMd5, 4, null),
                ["short.dat"] = (goodMd5, 5, null),
                ["missing.dat"] = (goodMd5, 4, null),
                ["../outside.dat"] = (goodMd5, 4, null),
                ["no-md5.dat"] = ("", 4, null)
            };

            // version.json and patch.tmp exist nowhere on disk yet do not fail, so those names are
            // skipped; the entry that climbs out with ../ fails although its file matches, and so
            // do the missing file and the one with an empty hash.
            var (allValid, processed, failed) = await new FileVerificationManager(_log, 2).VerifyFilesAsync(checksums, _folder);

            Assert.False(allValid);
            Assert.Equal(checksums.Count, processed);
            // Sorting in ordinal order keeps the check independent of the order failures were
            // reported in.
            Assert.Equal(new[] { "../outside.dat", "missing.dat", "no-md5.dat", "short.dat", "wrong.dat" }, Sorted(failed));
        }

        [Fact]
        public async Task A_second_update_is_refused_while_one_runs()
        {
            WriteManifest("{\"version\":\"2\",\"files\":[]}");
            var (downloads, statuses, results) = NewDownloadManager();
            var nested = Task.CompletedTask;
            // Only one nested run is started, from the first run's start event while no run has
            // completed yet.
            downloads.OnDownloadStarted += started =>
            {
                if (started && nested.IsCompleted && results.Count == 0)
                    nested = downloads.VerifyAndDownloadFilesAsync(ManifestUrl, _folder, "file:///unused", "2");
            };

            await downloads.VerifyAndDownloadFilesAsync(ManifestUrl, _folder, "file:///unused", "2");
            await nested;

            Assert.Contains("error_update_already_in_progress", statuses);
            // The refused nested run reports false before the first run finishes and reports true.
            Assert.Equal(new[] { false, true }, results);
        }

        [Fact]
        public async Task An_update_stops_when_the_branch_manifest_is_missing()
        {
            Install.Reset();
            var (downloads, statuses, results) = NewDownloadManager();
            var branch = new BranchConfig { BranchId = "nope", BranchDownloadLink = "http://127.0.0.1:18765/nope/files/" };

            await downloads.VerifyAndDownloadFilesAsync(DownloadConfigManager.GetBranchVersionJsonUrl(branch), _folder,
                DownloadConfigManager.GetBaseDownloadUrl(branch), "1", branch);

            Assert.Contains("error_branch_manifest_not_found", statuses);
            Assert.Equal(new[] { false }, results);
        }

        [Fact]
        public async Task An_update_stops_when_the_disk_is_too_small()
        {
            // The manifest lists one file of 10^15 bytes; the run must report too little space,
            // end with false and create no such file.
            WriteManifest("{\"version\":\"2\",\"files\":[{\"path\":\"huge.pak\",\"md5\":\"00\",\"size\":1000000000000000}]}");
            var (downloads, statuses, results) = NewDownloadManager();
            string reported = null;
            downloads.OnInsufficientDiskSpace += status => reported = status;

            await downloads.VerifyAndDownloadFilesAsync(ManifestUrl, _folder, "file:///unused", "2");

            // The status is the error key followed by a | separator.
            Assert.StartsWith("error_insufficient_disk_space|", reported);
            Assert.Equal(new[] { false }, results);
            Assert.False(File.Exists(Path.Combine(_folder, "huge.pak")));
        }

        [Fact]
        public void Download_errors_are_retried_only_when_transient()
        {
            // Retried: an ordinary IOException, a timeout, and an access error even as the inner
            // exception of another.
            Assert.True(FileDownloadHelper.IsRetriableDownloadError(new IOException("file in use")));
            Assert.True(FileDownloadHelper.IsRetriableDownloadError(new WebException("slow", WebExceptionStatus.Timeout)));
            Assert.True(FileDownloadHelper.IsRetriableDownloadError(new InvalidOperationException("wrapped", new UnauthorizedAccessException())));
            // Not retried: a full disk, an HTTP protocol error and null.
            Assert.False(FileDownloadHelper.IsRetriableDownloadError(new IOException("There is not enough space on the disk.")));
            Assert.False(FileDownloadHelper.IsRetriableDownloadError(new WebException("404", WebExceptionStatus.ProtocolError)));
            Assert.False(FileDownloadHelper.IsRetriableDownloadError(null));
        }

        [Fact]
        public async Task A_download_the_server_never_answers_ends_when_cancelled()
        {
            // Port 0 lets the system pick a free port; the connection is accepted but never
            // answered.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var accepted = listener.AcceptTcpClientAsync();
                string destination = Path.Combine(_folder, "world.dat");
                // The token cancels after one second; the 20 second delay only bounds the test if
                // cancellation is not honoured.
                using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(1)))
                {
                    var download = FileDownloadHelper.DownloadToFileAsync(
                        "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/world.dat", destination, null, null, cancel.Token);

                    Assert.Same(download, await Task.WhenAny(download, Task.Delay(TimeSpan.FromSeconds(20))));
                    // The cancelled download ends in a WebException and must leave no destination
                    // file behind.
                    await Assert.ThrowsAsync<WebException>(() => download);
                }
                Assert.False(File.Exists(destination));
                (await accepted).Close();
            }
            finally
            {
                listener.Stop();
            }
        }

        private string ManifestUrl => new Uri(Path.Combine(_folder, "cdn", "files", "version.json")).AbsoluteUri;

        /// <summary>
        /// Lays out the branch as the URL rules expect: version.json in cdn/files and an empty
        /// data.json one level up.
        /// </summary>
        private void WriteManifest(string versionJson)
        {
            Directory.CreateDirectory(Path.Combine(_folder, "cdn", "files"));
            File.WriteAllText(Path.Combine(_folder, "cdn", "files", "version.json"), versionJson);
            File.WriteAllText(Path.Combine(_folder, "cdn", "data.json"), "{}");
        }

        /// <summary>
        /// Each manager gets its own version.json path in the install folder; the lists are filled
        /// under locks as the events may fire off the test thread.
        /// </summary>
        private (DownloadManager downloads, List<string> statuses, List<bool> results) NewDownloadManager()
        {
            var versions = new VersionManager(_log, new LanguageManager(_log), Path.Combine(_folder, "version.json"));
            var downloads = new DownloadManager(_log, new FileVerificationManager(_log), versions);
            var statuses = new List<string>();
            var results = new List<bool>();
            downloads.OnStatusUpdate += status => { lock (statuses) statuses.Add(status); };
            downloads.OnDownloadComplete += success => { lock (results) results.Add(success); };
            return (downloads, statuses, results);
        }

        private static string[] Sorted(List<string> names)
        {
            var copy = names.ToArray();
            Array.Sort(copy, StringComparer.Ordinal);
            return copy;
        }
    }
}
