/*
 * Tests BranchManifestParser without touching the disk: Parse on bad input, reading of fields,
 * Serialize dropping legacy keys, the sync decision, and building per-file download URLs with
 * checksums and sizes.
 */
using System.Linq;
using NORBEZA.Omega.Models;
using Xunit;

namespace NorbeRen.Tests
{
    public class ManifestRulesTests
    {
        [Fact]
        public void Parse_never_returns_null()
        {
            // Null, broken JSON and a top-level array each yield an empty manifest with a null
            // version and no files, never null.
            foreach (var json in new[] { null, "{ not json", "[1, 2]" })
            {
                var manifest = BranchManifestParser.Parse(json);
                Assert.NotNull(manifest);
                Assert.Null(manifest.Version);
                Assert.Empty(manifest.Files);
            }
        }

        [Fact]
        public void Parse_reads_version_files_and_start_command()
        {
            // versionCode is given as the number 7, and the second file entry has no path.
            var manifest = BranchManifestParser.Parse(
                "{\"version\":\"1.2\",\"versionCode\":7,\"entrypoint\":\"bin/Client.exe\",\"arguments\":[\"DBOO\",\"-x\"]," +
                "\"files\":[{\"path\":\"a.dat\",\"md5\":\"abc\",\"size\":12},{\"md5\":\"no path\"}]}");

            Assert.Equal("1.2", manifest.Version);
            // A numeric versionCode is read into the string "7".
            Assert.Equal("7", manifest.VersionCode);
            Assert.Equal("bin/Client.exe", manifest.Entrypoint);
            Assert.Equal(new[] { "DBOO", "-x" }, manifest.Arguments);
            // The entry without a path is dropped, so exactly one file remains.
            var file = Assert.Single(manifest.Files);
            Assert.Equal(("a.dat", "abc", 12L), (file.Path, file.Md5, file.Size));
        }

        [Fact]
        public void Serialize_drops_the_legacy_keys_and_keeps_the_rest()
        {
            // Here versionCode is the string "9", and branchName, websiteURL and directories are
            // legacy keys.
            var legacy = BranchManifestParser.Parse(
                "{\"version\":\"2.0\",\"versionCode\":\"9\",\"branchName\":\"main\",\"websiteURL\":\"http://x\",\"directories\":[]," +
                "\"entrypoint\":\"Client.exe\",\"arguments\":[\"A\"],\"files\":[{\"path\":\"d/b.dat\",\"md5\":\"ff\",\"size\":3}]}");

            string json = BranchManifestParser.Serialize(legacy);

            // entrypoint and arguments are dropped on output as well, even though Parse reads
            // them.
            foreach (var key in new[] { "branchName", "directories", "entrypoint", "arguments", "websiteURL" })
                Assert.DoesNotContain("\"" + key + "\"", json);
            // Parsing the output again gives back the version, the code and the file path.
            var again = BranchManifestParser.Parse(json);
            Assert.Equal(("2.0", "9"), (again.Version, again.VersionCode));
            Assert.Equal("d/b.dat", again.Files.Single().Path);
        }

        [Fact]
        public void NeedsManifestSync_when_forced_or_version_or_code_differs()
        {
            var local = new BranchManifest { Version = "1.0", VersionCode = "5" };

            // Only equal version and code with force off give false; force on, version 1.1 or code
            // 6 each give true.
            Assert.False(BranchManifestParser.NeedsManifestSync(new BranchManifest { Version = "1.0", VersionCode = "5" }, local, false));
            Assert.True(BranchManifestParser.NeedsManifestSync(new BranchManifest { Version = "1.0", VersionCode = "5" }, local, true));
            Assert.True(BranchManifestParser.NeedsManifestSync(new BranchManifest { Version = "1.1", VersionCode = "5" }, local, false));
            Assert.True(BranchManifestParser.NeedsManifestSync(new BranchManifest { Version = "1.0", VersionCode = "6" }, local, false));
        }

        [Fact]
        public void ToChecksumDictionary_uses_the_entry_url_or_the_base_url()
        {
            // The three entries have no url, an absolute url and a relative url.
            var manifest = BranchManifestParser.Parse(
                "{\"files\":[{\"path\":\"/data/a.dat\",\"md5\":\"1\",\"size\":1}," +
                "{\"path\":\"b.dat\",\"md5\":\"2\",\"size\":2,\"url\":\"https://mirror.example/b.dat\"}," +
                "{\"path\":\"c.dat\",\"md5\":\"3\",\"size\":3,\"url\":\"/relative/c.dat\"}]}");

            var checksums = BranchManifestParser.ToChecksumDictionary(manifest, "http://cdn.example/main/files/");

            // The leading slash of the path is dropped before joining, giving base plus
            // data/a.dat, while the key keeps "/data/a.dat".
            Assert.Equal("http://cdn.example/main/files/data/a.dat", checksums["/data/a.dat"].url);
            // An absolute entry url is used as it is.
            Assert.Equal("https://mirror.example/b.dat", checksums["b.dat"].url);
            // A relative entry url is not used; the base url plus the path is used instead.
            Assert.Equal("http://cdn.example/main/files/c.dat", checksums["c.dat"].url);
            // The md5 and the size are taken from the entry.
            Assert.Equal(("2", 2L), (checksums["b.dat"].md5, checksums["b.dat"].size));
        }
    }
}
