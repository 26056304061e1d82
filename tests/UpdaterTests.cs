/*
 * Runs evveLorUpdater.exe in a fresh folder with shell scripts in place of the player and the
 * update, then reads the files those scripts write. The scripts show which arguments the update
 * received and which /UPDATED code the player was restarted with.
 */
using System.IO;
using Xunit;

namespace Priridex.Tests
{
    public class UpdaterTests
    {
        const string Failed = "A problem occurred while performing the update.";

        static string RunUpdate(string updateBody, out string folder, bool updateExists = true)
        {
            folder = Run.NewFolder();
            File.Copy(Path.Combine(Run.BinFolder, "evveLorUpdater.exe"), Path.Combine(folder, "evveLorUpdater.exe"));
            // The restart script writes its arguments to restarted.txt, which shows the /UPDATED
            // code passed back.
            string restart = Run.Script(folder, "player.sh", "echo \"$*\" > \"" + folder + "/restarted.txt\"");
            string update = Path.Combine(folder, "incoming.exe");
            if (updateExists)
                Run.Script(folder, "incoming.exe", updateBody);
            // Arguments are the restart command, two empty values, the update file and its
            // parameter; output stops being read as soon as the failure message appears.
            return Run.Program(Path.Combine(folder, "evveLorUpdater.exe"),
                "\"" + restart + "\" \"\" \"\" \"" + update + "\" \"/TARGET=here\"", Failed);
        }

        [Fact]
        public void UpdateRunsWithItsParametersAndRestartsTheProgram()
        {
            string output = RunUpdate("echo \"$*\" > \"$(dirname \"$0\")/ran.txt\"", out string folder);

            Assert.DoesNotContain(Failed, output);
            Assert.Equal("/TARGET=here", Run.ReadFile(Path.Combine(folder, "ran.txt")));
            // After a good run neither the incoming file nor an update.exe remains in the folder.
            Assert.False(File.Exists(Path.Combine(folder, "incoming.exe")));
            Assert.False(File.Exists(Path.Combine(folder, "update.exe")));
            Assert.Equal("/UPDATED=0", Run.ReadFile(Path.Combine(folder, "restarted.txt")));
        }

        [Fact]
        public void FailedUpdateAndMissingUpdateFileAreReported()
        {
            string output = RunUpdate("exit 7", out string folder);
            Assert.Contains(Failed, output);
            // A failing update restarts the player with code 4, and a missing update file restarts
            // it with code 1.
            Assert.Equal("/UPDATED=4", Run.ReadFile(Path.Combine(folder, "restarted.txt")));

            output = RunUpdate(null, out folder, updateExists: false);
            Assert.Contains("Could not find", output);
            Assert.Equal("/UPDATED=1", Run.ReadFile(Path.Combine(folder, "restarted.txt")));
        }
    }
}
