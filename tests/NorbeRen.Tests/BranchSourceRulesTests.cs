/*
 * Checks two small readers against inline text: ParseUriFromYaml, which picks a branch uri out of
 * build YAML, and ConfigOptionsReader, which takes the server endpoint and BugTrap fields from
 * configOptions.xml given as a string or as the file in a folder.
 */
using System.IO;
using NORBEZA.Omega.Managers;
using Xunit;

namespace NorbeRen.Tests
{
    public class BranchSourceRulesTests
    {
        [Fact]
        public void ParseUriFromYaml_finds_the_uri_key()
        {
            // Blank text and YAML without a uri key both give null, not an empty string.
            Assert.Null(BuildYamlResolver.ParseUriFromYaml("  \n"));
            Assert.Null(BuildYamlResolver.ParseUriFromYaml("name: main\n"));
            // The commented-out line is passed over and the trailing comment is cut off the value.
            Assert.Equal("main", BuildYamlResolver.ParseUriFromYaml("# uri: commented\nuri: main # production\n"));
            // A uri nested under another key still counts, and its quotes are removed.
            Assert.Equal("test", BuildYamlResolver.ParseUriFromYaml("branch:\n  uri: \"test\"\n"));
            // A branch_uri key is read as the uri too.
            Assert.Equal("legacy", BuildYamlResolver.ParseUriFromYaml("branch_uri: legacy\n"));
        }

        [Fact]
        public void ConfigOptions_server_endpoint_is_the_first_complete_op()
        {
            // The first op has no port, so the second, complete one is chosen, with its ip
            // trimmed.
            Assert.True(ConfigOptionsReader.TryParseServerEndpoint(
                "<config_options><op ip=\"10.0.0.1\" /><op ip=\" 127.0.0.1 \" port=\"4000\" /></config_options>", out var ip, out var port));
            Assert.Equal(("127.0.0.1", "4000"), (ip, port));
            Assert.False(ConfigOptionsReader.TryParseServerEndpoint("<config_options><op ip=\"1.2.3.4\" /></config_options>", out _, out _));
            // Truncated XML gives false rather than an exception.
            Assert.False(ConfigOptionsReader.TryParseServerEndpoint("<config_options><op", out _, out _));
        }

        [Fact]
        public void ConfigOptions_bugtrap_counts_any_filled_field()
        {
            // A folder alone is enough; the absent ip and port come back as empty strings.
            Assert.True(ConfigOptionsReader.TryParseBugTrap("<config_options><BUGTRAP folder=\"dumps\" /></config_options>", out var ip, out var port, out var folder));
            Assert.Equal(("", "", "dumps"), (ip, port, folder));
            // An attribute that is present but empty does not count as filled.
            Assert.False(ConfigOptionsReader.TryParseBugTrap("<config_options><BUGTRAP ip=\"\" /></config_options>", out _, out _, out _));
            Assert.False(ConfigOptionsReader.TryParseBugTrap("<config_options />", out _, out _, out _));
        }

        [Fact]
        public void ConfigOptions_reads_the_file_in_the_given_folder()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            try
            {
                // With no config file in the folder the read gives false.
                Assert.False(ConfigOptionsReader.TryReadServerEndpoint(folder, out _, out _));
                File.WriteAllText(Path.Combine(folder, ConfigOptionsReader.ConfigFileName),
                    "<config_options><op ip=\"127.0.0.1\" port=\"4001\" /><BUGTRAP ip=\"127.0.0.2\" port=\"9\" /></config_options>");
                Assert.True(ConfigOptionsReader.TryReadServerEndpoint(folder, out var ip, out var port));
                Assert.Equal(("127.0.0.1", "4001"), (ip, port));
                Assert.True(ConfigOptionsReader.TryReadBugTrap(folder, out var bugIp, out _, out _));
                Assert.Equal("127.0.0.2", bugIp);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
