/*
 * xUnit tests that drive Core through its public calls and check the installer and log files it
 * leaves behind. xUnit builds a new CoreTests object for each test. The constructor makes a unique
 * temp folder, copies in the build's ExternalLibs and config template, and makes it the current
 * directory. It then writes a dummy setup, a dummy certificate and an "out" folder. Dispose later
 * restores the old directory and deletes the temp folder. The CreateSetup helper fixes most
 * arguments, and Extract unpacks an installer so its files can be checked.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SetupCreatorLib;
using Xunit;

// Core works in the current directory, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SetupCreatorLib.Tests
{
    /// <summary>
    /// Each test runs in a fresh folder holding the files that the build puts beside the library.
    /// </summary>
    public class CoreTests : IDisposable
    {
        /// <summary>
        /// Captured when the field is initialised, before the constructor changes directory, so
        /// Dispose can step out of the temp folder before deleting it.
        /// </summary>
        private readonly string previousDirectory = Environment.CurrentDirectory;
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so every test instance gets its own
        /// folder name.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly Core core = new Core();

        public CoreTests()
        {
            string built = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(folder, "ExternalLibs"));
            foreach (string file in Directory.GetFiles(Path.Combine(built, "ExternalLibs")))
            {
                File.Copy(file, Path.Combine(folder, "ExternalLibs", Path.GetFileName(file)));
            }
            File.Copy(Path.Combine(built, "Wanpulse.config"), Path.Combine(folder, "Wanpulse.config"));
            // The files and folder created below use relative names, so they land in the temp
            // folder only because this line comes first.
            Environment.CurrentDirectory = folder;
            File.WriteAllText("AgentSetup.msi", "setup");
            File.WriteAllText("agent.cer", "certificate");
            Directory.CreateDirectory("out");
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = previousDirectory;
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Arguments follow CreateSetup's order as in the example program: tags 3 to 5 and dynamic
        /// tags 2 to 4 are null. A true result means an error, so the tests assert false for
        /// success.
        /// </summary>
        private bool CreateSetup(string certifPath, string tag1, string tag2, string outputFolder = "out")
        {
            return core.CreateSetup("manager.example.org", "AgentSetup.msi", certifPath, tag1, tag2, null, null, null,
                "dyna1", null, null, null, "dyna5", "proxy.example.org:8080", "proxyUser", "proxyPwd", outputFolder);
        }

        /// <summary>Extracts the installer's archive with Debian's 7z and returns the folder of its files.</summary>
        private static string Extract(string installer)
        {
            // Reading all of standard output before WaitForExit keeps 7z from blocking on a full
            // pipe buffer.
            using (Process p = Process.Start(new ProcessStartInfo("7z", "x -y -oextracted " + installer) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }
            // The tests expect the archive's files under a temp1 folder inside "extracted".
            return Path.Combine("extracted", "temp1");
        }

        [Fact]
        public void CreateSetupJoinsSfxConfigAndArchiveNamedFromTags()
        {
            Assert.False(CreateSetup("agent.cer", "Paris", "lab"));

            // Tags are expected uppercased and appended with underscores: "Paris" and "lab" give
            // the suffix _PARIS_LAB.
            string installer = Path.Combine("out", "ProVConnectDeviceAgentSetup_PARIS_LAB.exe");
            byte[] head = File.ReadAllBytes(Path.Combine("ExternalLibs", "7zS2.sfx"))
                .Concat(File.ReadAllBytes(Path.Combine("ExternalLibs", "config.txt"))).ToArray();
            // The installer must begin with the sfx stub's bytes followed by config.txt's bytes,
            // with the archive after them.
            Assert.Equal(head, File.ReadAllBytes(installer).Take(head.Length).ToArray());

            string files = Extract(installer);
            // Ordinal order sorts uppercase before lowercase ('A' is 65, 'W' 87, 'a' 97), so
            // "agent.cer" comes after the config template.
            Assert.Equal(new[] { "AgentSetup.msi", "Wanpulse.config", "agent.cer", "setup.bat" },
                Directory.GetFiles(files).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            string bat = File.ReadAllText(Path.Combine(files, "setup.bat"));
            Assert.Contains("\"AgentSetup.msi\"", bat);
            Assert.Contains("\"agent.cer\"", bat);
            string config = File.ReadAllText(Path.Combine(files, "Wanpulse.config"));
            foreach (string value in new[] { "manager.example.org", "Paris", "lab", "dyna1", "dyna5", "proxy.example.org:8080", "proxyUser", "proxyPwd" })
            {
                Assert.Contains("\"" + value + "\"", config);
            }
            // No brace left means every placeholder was replaced, including those for null tags.
            Assert.DoesNotContain("{", config);
        }

        [Fact]
        public void CreateSetupWithoutCertificateOrTagsGivesNoSuffixAndEmptyPlaceholdersTwice()
        {
            Assert.False(CreateSetup(null, null, null));
            Assert.False(CreateSetup(null, null, null));

            string files = Extract(Path.Combine("out", "ProVConnectDeviceAgentSetup.exe"));
            Assert.Single(Directory.GetFiles("out"));
            Assert.False(File.Exists(Path.Combine(files, "agent.cer")));
            // With no certificate the batch file's certificate check compares two empty strings.
            Assert.Contains("if not \"\"==\"\"", File.ReadAllText(Path.Combine(files, "setup.bat")));
            string config = File.ReadAllText(Path.Combine(files, "Wanpulse.config"));
            Assert.Contains("key=\"Tag1\" value=\"\"", config);
            Assert.DoesNotContain("{", config);
        }

        [Fact]
        public void CreateSetupWithAnEmptyOutputFolderWritesToTheCurrentDirectory()
        {
            // An empty output folder is expected to mean the current directory.
            Assert.False(CreateSetup(null, null, null, ""));
            Assert.True(File.Exists("ProVConnectDeviceAgentSetup.exe"));
        }

        [Theory]
        [InlineData("template")]
        [InlineData("setup")]
        [InlineData("output")]
        public void CreateSetupFailsAndLogsAnErrorWhenAnInputIsMissing(string missing)
        {
            string outputFolder = "out";
            switch (missing)
            {
                case "template": File.Delete("Wanpulse.config"); break;
                case "setup": File.Delete("AgentSetup.msi"); break;
                // "absent" is never created, so the installer has nowhere to be written.
                default: outputFolder = "absent"; break;
            }

            // True here is the error result.
            Assert.True(CreateSetup("agent.cer", "Paris", null, outputFolder));
            Assert.Contains(" - Error - ", File.ReadAllText("Logs.txt"));
        }

        [Fact]
        public void CreateOutPutFolderMakesNestedFolderAndLeavesAnExistingOne()
        {
            string nested = Path.Combine("a", "b", "c");
            core.CreateOutPutFolder(nested);
            Assert.True(Directory.Exists(nested));

            File.WriteAllText(Path.Combine("out", "kept.txt"), "kept");
            core.CreateOutPutFolder("out");
            Assert.True(File.Exists(Path.Combine("out", "kept.txt")));
        }

        [Fact]
        public void CleanTempFilesOandFoldersRemovesWorkingFilesAndKeepsInstallerAndLog()
        {
            Assert.False(CreateSetup("agent.cer", "Paris", null));
            // The working folders and copied config stay after CreateSetup until cleaning is
            // called.
            Assert.True(Directory.Exists("temp1") && Directory.Exists("temp2") && File.Exists("Wanpulse2.config"));

            core.CleanTempFilesOandFolders();

            Assert.False(Directory.Exists("temp1") || Directory.Exists("temp2") || File.Exists("Wanpulse2.config"));
            Assert.True(File.Exists(Path.Combine("out", "ProVConnectDeviceAgentSetup_PARIS.exe")));
            Assert.True(File.Exists("Logs.txt"));
        }

        [Fact]
        public void AddLogUnderWarningWritesErrorAndWarningAndDropsInfo()
        {
            // With Warning as the level, Error and Warning entries are expected in the log and
            // Info is dropped.
            core.LogLevel = LogSeverity.Warning;
            core.AddLog("first", LogSeverity.Error);
            core.AddLog("second", LogSeverity.Warning);
            core.AddLog("third", LogSeverity.Info);

            string[] lines = File.ReadAllLines("Logs.txt");
            // The folder is fresh, so Logs.txt holds only these entries; EndsWith ignores each
            // line's prefix.
            Assert.Equal(2, lines.Length);
            Assert.EndsWith(" - Error - first", lines[0]);
            Assert.EndsWith(" - Warning - second", lines[1]);
        }
    }
}
