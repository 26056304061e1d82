/*
 * Runs i-Vue.exe under Mono for each command-line job in a private copy of the built program
 * folder, with the stub tools logging their calls to calls.log. Tests read the program's log and
 * edit OptSettings.settings directly to set up state and check results, and most of them run
 * /INSTALL first. TestCms stands in for the CMS, and an unused port stands in for one that cannot
 * be reached.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Priridex.SystemServices;
using Xunit;

namespace Priridex.Tests
{
    /// <summary>
    /// i-Vue.exe's command-line jobs, each run in its own copy of the program folder.
    /// </summary>
    public class CommandLineTests
    {
        /// <summary>
        /// Each test gets its own folder holding a copy of the built programs, so settings and logs
        /// do not carry over between tests.
        /// </summary>
        private readonly string folder = Run.NewFolder(withPrograms: true);

        private string Player(string arguments, string until = null)
        {
            // The stub tools on PATH append their command lines to calls.log, which the tests then
            // read.
            return Run.Program(Path.Combine(folder, "i-Vue.exe"), arguments, until, stubsLog: Path.Combine(folder, "calls.log"));
        }

        private string Log
        {
            get { return File.ReadAllText(Path.Combine(folder, "i-Vue.log")); }
        }

        /// <summary>
        /// Reads a setting from the XML file and, when a value is given, writes it first, so one
        /// call can serve as a setter or a getter.
        /// </summary>
        private string Setting(string key, string value = null)
        {
            string file = Path.Combine(folder, "OptSettings.settings");
            XDocument settings = XDocument.Load(file);
            // Single throws if the key is missing or appears more than once.
            XElement entry = settings.Root.Elements("SettingsSchema").Single(e => (string)e.Element("Key") == key);
            if (value != null)
            {
                entry.Element("Value").Value = value;
                settings.Save(file);
            }
            return (string)entry.Element("Value");
        }

        [Fact]
        public void InstallWritesDefaultsAndCallsTheInstallTools()
        {
            Directory.CreateDirectory(Path.Combine(folder, "Codec"));
            // A stub Xvid.exe in the Codec folder makes the codec installer run, and its call is
            // logged.
            File.Copy(Path.Combine(Run.Root, "stubs", "Codec", "Xvid.exe"), Path.Combine(folder, "Codec", "Xvid.exe"));
            Player("/INSTALL");

            Assert.Equal(MachineUID.GetMachineUID(), Setting("MacUID"));
            Assert.Equal("evveLor", Setting("AppType"));
            Assert.Equal("30", Setting("ActionRequestPeriod"));
            Assert.True(Directory.Exists(Path.Combine(folder, "Media")));
            string calls = File.ReadAllText(Path.Combine(folder, "calls.log"));
            // The permission tool and sdbinst are started with the install folder, as the stub log
            // shows.
            Assert.Contains("cacls.exe " + folder, calls);
            Assert.Contains("sdbinst -q " + folder, calls);
            Assert.Contains("Xvid.exe --mode unattended", calls);
            Assert.DoesNotContain("Codec installation exception", Log);
        }

        [Fact]
        public void TagStampsAndClearsAMediaHeader()
        {
            string media = Path.Combine(folder, "clip.OPT");
            File.WriteAllBytes(media, new byte[2048]);
            Player("/INSTALL");

            // The 16-character key stamped with "+" is followed by the 8-byte marker in the first
            // 24 bytes.
            Player("/TAG + \"" + media + "\" ABCDEFGHIJKLMNOP");
            Assert.Equal("ABCDEFGHIJKLMNOPPririDex", Encoding.ASCII.GetString(File.ReadAllBytes(media), 0, 24));

            Player("/TAG - \"" + media + "\"");
            Assert.Equal(new byte[2048], File.ReadAllBytes(media));

            // A key shorter than 16 characters is logged as an error and leaves the file
            // unchanged.
            Player("/TAG + \"" + media + "\" SHORT");
            Assert.Contains("Media tag too short", Log);
            Assert.Equal(new byte[2048], File.ReadAllBytes(media));

            // The bytes run 1, 2, …, 255, 0, 1, …, so the file has no tag header and "-" must
            // leave it byte for byte as it was.
            byte[] untagged = Enumerable.Range(1, 2048).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(media, untagged);
            Player("/TAG - \"" + media + "\"");
            Assert.Equal(untagged, File.ReadAllBytes(media));
        }

        [Fact]
        public void CommandLogsTheExitCode()
        {
            string command = Run.Script(folder, "command.sh", "exit 3");
            Player("/INSTALL");

            Player("/COMMAND \"" + command + "\"");
            // The log line has the command path, two spaces, then ": Excode =" and the exit code.
            Assert.Contains(command + "  : Excode = 3", Log);
        }

        [Fact]
        public void CleanDeletesMediaTellsTheCmsAndResetsSettings()
        {
            Player("/INSTALL");
            using (var cms = new TestCms())
            {
                cms.Lay("/uninstall/CODE", "");
                // These settings point uninstall at the test server and give it values for /CLEAN
                // to clear.
                Setting("evveLorContentDomain", cms.Url);
                Setting("UnInstallURI", "uninstall/CODE");
                Setting("ActivationKey", "CODE");
                Setting("TemplateURI", "display/CODE");

                Player("/CLEAN");

                Assert.True(cms.Received("GET /uninstall/CODE"));
            }
            // Media and settings are checked after the server is disposed, once the program has
            // exited.
            Assert.False(Directory.Exists(Path.Combine(folder, "Media")));
            Assert.Equal("", Setting("ActivationKey"));
            Assert.Equal("", Setting("TemplateURI"));
        }

        [Fact]
        public void UpdatedLogsTheResultAndClearsThePendingUpdate()
        {
            Player("/INSTALL");
            Setting("UpdateExecutable", Path.Combine(folder, "update.msi"));
            Setting("UpdateTime", "2020-01-01T03:30:00");
            // An unused port makes the update-result report fail, which the log records.
            Setting("evveLorContentDomain", "http://127.0.0.1:" + TestCms.FreePort() + "/");
            Directory.CreateDirectory(Path.Combine(folder, "updateTmp"));

            // The program keeps running after handling /UPDATED, so it is ended once that debug
            // line appears on its console.
            Player("/UPDATED=3", until: "DEBUG|Data sending");

            Assert.Contains("Failed to notify CMS of update result 3", Log);
            Assert.Equal("", Setting("UpdateExecutable"));
            Assert.Equal("", Setting("UpdateTime"));
            Assert.Equal(System.Diagnostics.FileVersionInfo.GetVersionInfo(Path.Combine(folder, "i-Vue.exe")).ProductVersion, Setting("ApplicationVersion"));
            Assert.False(Directory.Exists(Path.Combine(folder, "updateTmp")));
        }

        [Fact]
        public void DueUpdateStartsTheUpdaterCopyAndExits()
        {
            string update = Path.Combine(folder, "update.msi");
            File.WriteAllText(update, "msi");
            Player("/INSTALL");
            Setting("evveLorContentDomain", "http://127.0.0.1:" + TestCms.FreePort() + "/");
            Setting("evveLorDisplayDomain", "http://127.0.0.1:" + TestCms.FreePort() + "/");
            Setting("TemplateURI", "display/CODE");
            Setting("XMLDownloadURI", "actions/CODE");
            Setting("UpdateExecutable", update);
            // A time one minute in the past makes the pending update due at start-up.
            Setting("UpdateTime", DateTime.Now.AddMinutes(-1).ToString("s"));

            // The updater copy installs the update with the player's folder as its parameter and
            // restarts the player, which the test then ends with the updater.
            string calls = Path.Combine(folder, "calls.log");
            try
            {
                // Starting without arguments lets the program find the due update; the wait ends
                // when the log reports "Update Succeeded".
                Run.Program(Path.Combine(folder, "i-Vue.exe"), "", stubsLog: calls,
                    done: () => File.Exists(Path.Combine(folder, "i-Vue.log")) && Log.Contains("Update Succeeded"));
            }
            finally
            {
                // Ends every process whose command line holds the test folder, including the
                // updater copy and the restarted player.
                System.Diagnostics.Process.Start("pkill", "-f " + folder).WaitForExit();
            }

            Assert.Contains("Executing update file '" + update + "'", Log);
            Assert.Contains("EvveLor exit", Log);
            Assert.True(File.Exists(Path.Combine(folder, "updateTmp", "evveLorUpdater.exe")));
            // The stubbed MSIexec was called with the copied update and TARGETDIR set to the
            // player folder.
            Assert.Contains("MSIexec.exe /qn /i " + folder + "/updateTmp\\update.msi TARGETDIR=" + folder, File.ReadAllText(calls));
            Assert.Equal("", Setting("UpdateExecutable"));
        }
    }
}
