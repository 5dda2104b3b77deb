/*
 * Checks a web folder for a newer release and installs it. CheckForUpdates reads version.txt from
 * the update URL, compares it with the running version and, once the user agrees, downloads
 * update.zip into the temp folder. InstallUpdate unpacks it, copies each file beside the program
 * with a .tmp suffix, and starts a hidden cmd.exe that waits, renames the old executable to .bak,
 * moves each .tmp over its original and restarts the program while this process exits. The
 * constructor deletes leftover .bak and .tmp files at the top level of the program folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;

namespace EasyPaste
{
    public class UpdateManager
    {
        private string currentVersion;
        private string updateUrl;
        private ConnectionSettings connectionSettings;

        public UpdateManager(string currentVersion, string updateUrl, ConnectionSettings connectionSettings)
        {
            this.currentVersion = currentVersion;
            this.updateUrl = updateUrl;
            this.connectionSettings = connectionSettings;

            CleanupTemporaryFiles();
        }

        public async Task<bool> CheckForUpdates(bool isManualCheck = false)
        {
            // An empty or null URL returns false without sending any request.
            if (!string.IsNullOrEmpty(updateUrl))
            {
                return await CheckForUpdatesAsync(updateUrl, isManualCheck);
            }
            return false;
        }

        /// <summary>
        /// Returns true whenever the user accepts the update, since DownloadAndUpdateAsync reports
        /// its own errors instead of throwing.
        /// </summary>
        private async Task<bool> CheckForUpdatesAsync(string updateUrl, bool isManualCheck)
        {
            // Sends the default Windows credentials; only the proxy settings are taken from
            // connectionSettings, not its username or password.
            HttpClientHandler handler = CreateHttpClientHandler();
            using (var client = new HttpClient(handler))
            {
                try
                {
                    Uri versionUri = new Uri(new Uri(updateUrl.TrimEnd('/') + "/"), "version.txt");
                    var request = new HttpRequestMessage(HttpMethod.Get, versionUri);
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/plain"));

                    var response = await client.SendAsync(request);
                    response.EnsureSuccessStatusCode();

                    // Any other media type is rejected; a response with no Content-Type leaves
                    // ContentType null, and the resulting exception is reported by the same catch.
                    if (response.Content.Headers.ContentType.MediaType != "text/plain")
                    {
                        throw new Exception("Invalid content type");
                    }

                    // Trimmed so a trailing newline does not break the numeric parse.
                    string latestVersion = (await response.Content.ReadAsStringAsync()).Trim();

                    // A version with a non-numeric part makes int.Parse throw, which the catch
                    // below reports.
                    if (IsNewerVersion(currentVersion, latestVersion))
                    {
                        var result = MessageBox.Show($"Доступна новая версия {latestVersion}. Скачать и установить?", "Обновление", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (result == DialogResult.Yes)
                        {
                            await DownloadAndUpdateAsync(client, updateUrl, latestVersion);
                            return true;
                        }
                    }
                    else
                    {
                        if (isManualCheck)
                        {
                            MessageBox.Show("У вас установлена последняя версия.", "Обновление", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Every failure shows a message box, also on automatic checks where
                    // isManualCheck is false.
                    MessageBox.Show($"Ошибка при проверке обновлений: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            return false;
        }

        private HttpClientHandler CreateHttpClientHandler()
        {
            HttpClientHandler handler = new HttpClientHandler
            {
                UseDefaultCredentials = true
            };

            if (connectionSettings.ProxyEnabled && !string.IsNullOrEmpty(connectionSettings.ProxyAddress))
            {
                handler.Proxy = new WebProxy(connectionSettings.ProxyAddress);
                handler.UseProxy = true;
            }

            return handler;
        }

        /// <summary>
        /// Compares dot-separated numbers part by part: "1.2.10" is newer than "1.2.9" because 10
        /// &gt; 9. When the shared parts are equal the longer string wins, so "1.2.0" is newer than
        /// "1.2", but not the other way round.
        /// </summary>
        private bool IsNewerVersion(string currentVersion, string latestVersion)
        {
            int[] currentVersionParts = currentVersion.Split('.').Select(int.Parse).ToArray();
            int[] latestVersionParts = latestVersion.Split('.').Select(int.Parse).ToArray();

            for (int i = 0; i < Math.Min(currentVersionParts.Length, latestVersionParts.Length); i++)
            {
                if (latestVersionParts[i] > currentVersionParts[i])
                {
                    return true;
                }
                else if (latestVersionParts[i] < currentVersionParts[i])
                {
                    return false;
                }
            }

            return latestVersionParts.Length > currentVersionParts.Length;
        }

        private async Task DownloadAndUpdateAsync(HttpClient client, string updateUrl, string latestVersion)
        {
            try
            {
                Uri updateUri = new Uri(new Uri(updateUrl.TrimEnd('/') + "/"), "update.zip");
                // A fixed name in the temp folder; FileMode.Create overwrites it on each update.
                string updateFilePath = Path.Combine(Path.GetTempPath(), "update.zip");
                var response = await client.GetAsync(updateUri);
                response.EnsureSuccessStatusCode();

                using (var fileStream = new FileStream(updateFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await response.Content.CopyToAsync(fileStream);
                }

                InstallUpdate(updateFilePath, latestVersion);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при загрузке обновлений: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void InstallUpdate(string updateFilePath, string latestVersion)
        {
            string tempDir = Path.Combine(Path.GetTempPath(), "EasyPasteUpdate");
            // Clearing the folder first matters because ExtractToDirectory throws when a target
            // file already exists.
            if (Directory.Exists(tempDir))
            {
                Directory.Delete(tempDir, true);
            }

            ZipFile.ExtractToDirectory(updateFilePath, tempDir);

            string targetDir = Application.StartupPath;
            // Every file lands as name.tmp, so the running files are not overwritten; subfolders
            // are recreated under the program folder.
            CopyAll(new DirectoryInfo(tempDir), new DirectoryInfo(targetDir));

            // Every other file of the package also lies beside its old copy as .tmp until the program has ended.
            string otherMoves = string.Concat(Directory.GetFiles(tempDir, "*", SearchOption.AllDirectories)
                .Select(file => targetDir + file.Substring(tempDir.Length))
                .Where(file => file != Path.Combine(targetDir, "EasyPaste.exe"))
                .Select(file => $" & move /y \"{file}.tmp\" \"{file}\""));

            // The move list above is built before this delete, because it is read from the
            // extracted files.
            Directory.Delete(tempDir, true);

            string updatedExePath = Path.Combine(targetDir, "EasyPaste.exe.tmp");
            string backupExePath = Path.Combine(targetDir, "EasyPaste.exe.bak");

            // Commands joined with & run in order even if an earlier one fails: wait about five
            // seconds, back up and replace the executable, move every other .tmp over its
            // original, then start the new executable.
            ProcessStartInfo processStartInfo = new ProcessStartInfo()
            {
                FileName = "cmd.exe",
                Arguments = $"/C timeout 5 & move /y \"{targetDir}\\EasyPaste.exe\" \"{backupExePath}\" & move /y \"{updatedExePath}\" \"{targetDir}\\EasyPaste.exe\"{otherMoves} & start \"\" \"{targetDir}\\EasyPaste.exe\"",
                UseShellExecute = false,
                CreateNoWindow = true
            };

            try
            {
                // Exit is requested only after cmd.exe has started; if Start throws, the program
                // keeps running and the .tmp files stay until the next startup cleanup.
                Process.Start(processStartInfo);
                Application.Exit();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при запуске обновления: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Recursively mirrors source into target, appending .tmp to each file name but not to
        /// directory names; existing .tmp files are overwritten.
        /// </summary>
        private void CopyAll(DirectoryInfo source, DirectoryInfo target)
        {
            Directory.CreateDirectory(target.FullName);

            foreach (FileInfo fi in source.GetFiles())
            {
                string targetFilePath = Path.Combine(target.FullName, fi.Name + ".tmp");
                fi.CopyTo(targetFilePath, true);
            }

            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
                CopyAll(diSourceSubDir, nextTargetSubDir);
            }
        }

        /// <summary>
        /// Searches only the top level of the program folder; the first file that cannot be deleted
        /// stops the loop and shows a message instead of throwing.
        /// </summary>
        private void CleanupTemporaryFiles()
        {
            string appDirectory = Application.StartupPath;
            try
            {
                string[] filesToDelete = Directory.GetFiles(appDirectory, "*.bak")
                                                  .Concat(Directory.GetFiles(appDirectory, "*.tmp"))
                                                  .ToArray();

                foreach (string file in filesToDelete)
                {
                    File.Delete(file);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при удалении временных файлов: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
