/*
 * Tests the main window's update check and the installing of an update, the latter in separate
 * mono processes. Update checks read version.txt from a FileServer site named in Settings.json and
 * are judged by the message boxes they show. The install test runs a copy of the program folder
 * with automatic updates on and answers its message boxes with xdotool. It then waits for the old
 * executable's backup file to appear and vanish. The last test starts the program with a folder
 * and a backup path and checks that the executable is swapped and the new one runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace EasyPaste.Tests
{
    /// <summary>
    /// Checking for updates, installing one through the cmd.exe stand-in, and replacing an old
    /// version. The installs run the program in a copy of its folder, as a user would.
    /// </summary>
    public class UpdateTests
    {
        /// <summary>
        /// Runs a program and returns its standard output; standard error is drained in the
        /// background so a child writing much to it cannot fill that pipe and stall while this side
        /// waits on standard output.
        /// </summary>
        private static string Run(string file, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        /// <summary>
        /// Presses Enter in each window with this title, as a user answering a message box.
        /// </summary>
        private static void PressEnter(string title)
        {
            // xdotool search --name . matches every window with a non-empty name and prints one id
            // per line; the empty piece after the last newline is skipped.
            foreach (var window in Run("xdotool", "search --name .").Split('\n').Where(id => id.Length > 0))
            {
                // Titles are compared whole after trimming the newline that getwindowname prints.
                if (Run("xdotool", "getwindowname " + window).Trim() == title) Run("xdotool", "key --window " + window + " Return");
            }
        }

        /// <summary>
        /// Serves updates/version.txt with the given version and content type and writes
        /// Settings.json pointing at it before the main window is made, which reads it. Returns the
        /// message box texts shown while a manual check, CheckForUpdates(true), runs to completion.
        /// </summary>
        private static List<string> CheckForUpdates(string version, string contentType = "text/plain")
        {
            string site = Ui.NewTempFolder();
            Directory.CreateDirectory(Path.Combine(site, "updates"));
            File.WriteAllText(Path.Combine(site, "updates", "version.txt"), version);
            using (var server = new FileServer(site, contentType))
            {
                File.WriteAllText(Path.Combine(Ui.AppDir, "Settings.json"), "{\"UpdateUrl\":\"" + server.Url + "updates\"}");
                var form = Ui.NewMainForm();
                return Ui.Answering(() =>
                {
                    var check = Ui.Get<UpdateManager>(form, "updateManager").CheckForUpdates(true);
                    Ui.WaitFor(() => check.IsCompleted);
                });
            }
        }

        [Fact]
        public void ManualCheckOfTheSameVersionSaysItIsTheLatest()
        {
            // AppInfo.Version equals the running version, so the check reports that the latest
            // version is installed.
            Ui.Run(() => Assert.Equal(new[] { "У вас установлена последняя версия." }, CheckForUpdates(AppInfo.Version)));
        }

        [Fact]
        public void WrongContentTypeOrUnreachableAddressGivesTheError()
        {
            Ui.Run(() =>
            {
                // A newer version, 9.0, served as text/html is refused for its content type rather
                // than offered as an update.
                Assert.Equal(new[] { "Ошибка при проверке обновлений: Invalid content type" }, CheckForUpdates("9.0", "text/html"));
                var messages = Ui.Answering(() =>
                {
                    // Port 1 on loopback normally has no listener, so the request fails; only the
                    // error prefix is compared because the rest is the exception's text.
                    var check = new UpdateManager(AppInfo.Version, "http://127.0.0.1:1/", new ConnectionSettings()).CheckForUpdates(true);
                    Ui.WaitFor(() => check.IsCompleted);
                });
                Assert.StartsWith("Ошибка при проверке обновлений: ", messages.Single());
            });
        }

        [Fact]
        public void AutomaticUpdateInstallsTheNewVersionWhichCleansUp()
        {
            // Deletes the trial records before the copied program starts; the loop below answers
            // the trial-period box it may show.
            foreach (var path in Ui.Get<string[]>(typeof(LicenseManager), "trialFilePaths")) File.Delete(path);
            string app = Ui.NewTempFolder(), site = Ui.NewTempFolder();
            // Copies the built program, without the xunit files, into a fresh folder so the update
            // replaces that copy and not the test's own files.
            foreach (var file in Directory.GetFiles(Ui.AppDir).Where(f => !Path.GetFileName(f).StartsWith("xunit")))
            {
                File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
            }
            File.WriteAllText(Path.Combine(site, "version.txt"), "9.0");
            // The update archive holds the same executable plus notes.txt, whose presence
            // afterwards shows the archive was unpacked into the program folder.
            using (var zip = ZipFile.Open(Path.Combine(site, "update.zip"), ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(Path.Combine(Ui.AppDir, "EasyPaste.exe"), "EasyPaste.exe");
                using (var notes = new StreamWriter(zip.CreateEntry("notes.txt").Open())) notes.Write("new notes");
            }
            using (var server = new FileServer(site))
            {
                File.WriteAllText(Path.Combine(app, "Settings.json"), "{\"UpdateUrl\":\"" + server.Url + "\",\"AutoUpdate\":true}");
                // Started in the copied folder so it reads that folder's Settings.json, with
                // AutoUpdate on and the server's root as UpdateUrl.
                Process.Start(new ProcessStartInfo("mono", "EasyPaste.exe") { WorkingDirectory = app, UseShellExecute = false });
                string backup = Path.Combine(app, "EasyPaste.exe.bak");
                bool replaced = false;
                try
                {
                    var end = DateTime.Now.AddSeconds(90);
                    // The install counts as done once EasyPaste.exe.bak has appeared and later
                    // vanished; replaced latches the first sighting because the file may already
                    // be gone on a later poll.
                    while (!(replaced && !File.Exists(backup)))
                    {
                        Assert.True(DateTime.Now < end, "the update did not finish");
                        // Each poll confirms the trial-period box and, until the backup appears,
                        // the update window, as a user pressing Enter would.
                        PressEnter("Пробный период");
                        if (!replaced) PressEnter("Обновление");
                        replaced |= File.Exists(backup);
                        Thread.Sleep(500);
                    }
                }
                finally
                {
                    // Kills every process whose command line contains the copied folder's path,
                    // including a restarted program, whether or not the wait succeeded.
                    Run("pkill", "-f " + app);
                }
            }
            Assert.True(File.Exists(Path.Combine(app, "EasyPaste.exe")));
            Assert.Empty(Directory.GetFiles(app, "*.tmp"));
            Assert.Equal("new notes", File.ReadAllText(Path.Combine(app, "notes.txt")));
        }

        [Fact]
        public void OldVersionIsMovedAsideAndTheNewOneStarted()
        {
            string app = Ui.NewTempFolder();
            string backup = Path.Combine(Ui.NewTempFolder(), "EasyPaste.old");
            File.Copy(Path.Combine(Ui.AppDir, "EasyPaste.exe"), Path.Combine(app, "EasyPaste.exe"));
            // The .tmp file is a shell script that writes started into a file beside itself, so
            // the test can see the new executable was launched.
            File.WriteAllText(Path.Combine(app, "EasyPaste.exe.tmp"), "#!/bin/sh\necho started > \"$(dirname \"$0\")/started\"\n");
            Run("chmod", "+x " + Path.Combine(app, "EasyPaste.exe.tmp"));

            // With the folder and backup path as arguments, the program must move EasyPaste.exe to
            // the backup path, put the .tmp file in its place and start it.
            var process = Process.Start(new ProcessStartInfo("mono", $"{app}/EasyPaste.exe {app} {backup}") { UseShellExecute = false });
            Assert.True(process.WaitForExit(30000));
            // The script may still be running when the program exits, so the test waits before
            // reading its output.
            Thread.Sleep(500);
            Assert.True(File.Exists(backup));
            // EasyPaste.exe now holds the script's text rather than the old executable.
            Assert.StartsWith("#!/bin/sh", File.ReadAllText(Path.Combine(app, "EasyPaste.exe")));
            Assert.Equal("started", File.ReadAllText(Path.Combine(app, "started")).Trim());
        }
    }
}
