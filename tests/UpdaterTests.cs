using System.IO;
using System.Net;
using Xunit;

namespace BUDS2
{
    public class UpdaterTests
    {
        [Fact]
        public void StartsAndLogsItsHardwareAndTheWebErrorsWithNoServer()
        {
            // With no server at all, the log must still hold the licence and update steps, the
            // hardware line with the host name, and the WebException of the failed requests.
            Updater updater = new Updater("100");
            updater.Run(null, "");
            string log = updater.Log;
            Assert.Contains("License Update", log);
            Assert.Contains("Hardware: ", log);
            Assert.Contains(Dns.GetHostName(), log);
            Assert.Contains("Error (WebException): ", log);
            Assert.Contains("Check Update", log);
        }

        [Fact]
        public void LicenceUpdateIsRefused()
        {
            Updater updater = new Updater("100");
            updater.Run(100, "", keys: "Return");
            Assert.Contains("License server response status: 1", updater.Log);
            Assert.DoesNotContain("updated", updater.Log);
        }

        [Fact]
        public void UpdateCheckComparesTheBuildNumbers()
        {
            // Equal builds must not reach the question to the user, and a newer build asks it,
            // where "n" cancels. Without build.txt the current build counts as 0, and the test
            // expects no question even against 101.
            Updater same = new Updater("100");
            same.Run(100, "", keys: "Return");
            Assert.Contains("Current build: 100", same.Log);
            Assert.Contains("Update build: 100", same.Log);
            Assert.DoesNotContain("User", same.Log);

            Updater newer = new Updater("100");
            newer.Run(101, "", keys: "n");
            Assert.Contains("Update build: 101", newer.Log);
            Assert.Contains("User cancel update", newer.Log);

            Updater unknown = new Updater(null);
            unknown.Run(101, "", keys: "Return");
            Assert.Contains("Current build: 0", unknown.Log);
            Assert.DoesNotContain("User", unknown.Log);
        }

        [Fact]
        public void LauncherStartsBUDS2WhenThereIsNoNewerBuild()
        {
            Updater updater = new Updater("100");
            // With no keys given, any box fails the run; with no newer build, the Launcher run
            // must start BUDS2.exe from its folder without arguments.
            updater.Run(100, "Launcher");
            Assert.Contains("Launch BUDS2", updater.Log);
            Assert.Contains("BUDS2.exe []", File.ReadAllText(Path.Combine(updater.Folder, "started.txt")));
        }

        [Fact]
        public void UpdateDownloadsAndStartsTheInstallerOrReportsTheFailure()
        {
            Updater updater = new Updater("100");
            // Two boxes are answered with Return. The downloaded installer must equal the served
            // BUDS2.exe and be started from the workspace without arguments, and BUDS2.exe itself
            // must not be started.
            updater.Run(101, "Launcher", keys: new[] { "Return", "Return" });
            Assert.Contains("Update starting", updater.Log);
            Assert.Equal(File.ReadAllBytes(Path.Combine(Updater.Bin, "BUDS2.exe")), File.ReadAllBytes(Path.Combine(updater.Workspace, "BUDS2_Setup.exe")));
            Assert.Contains("BUDS2_Setup.exe []", File.ReadAllText(Path.Combine(updater.Workspace, "started.txt")));
            Assert.False(File.Exists(Path.Combine(updater.Folder, "started.txt")));

            Updater failed = new Updater("100");
            failed.Run(101, "", "/download/missing.exe", "Return", "Return");
            Assert.Contains("Download update retry: 4", failed.Log);
            Assert.Contains("Update download error", failed.Log);
            Assert.False(File.Exists(Path.Combine(failed.Workspace, "BUDS2_Setup.download")));
        }
    }
}
