/*
 * Keeps a local copy of a shared template database, fetched over HTTP(S), FTP or a UNC share, and
 * shows it as a "RemoteData" branch at the top of the tree view. Initialize first draws whatever
 * RemoteData.json is already cached beside the executable. Then, when a database path and either a
 * username or domain authentication are set, it starts ConnectNetworkDatabase and the update
 * timer. Each download writes RemoteData.json and the attachments under RemoteAttaches, after
 * which LoadRemoteDataIntoTreeView rebuilds the branch and re-binds saved hotkeys. The hotkeys
 * dictionary passed in is shared with the caller, so entries removed or added here change the
 * caller's hotkey map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace EasyPaste
{
    public class NetworkManager
    {
        /// <summary>
        /// Shows attachment download progress; its Maximum is reset to the attachment count on each
        /// download, and it is hidden again whether the download succeeds or fails.
        /// </summary>
        private readonly ProgressBar progressBar;
        /// <summary>
        /// Within this class it is started only by Initialize, and only when an automatic
        /// connection is attempted.
        /// </summary>
        private readonly Timer updateTimer;
        /// <summary>
        /// Button whose text and image UpdateConnectButton switches between the connected and
        /// disconnected states.
        /// </summary>
        private Button NetworkDataBase;
        /// <summary>
        /// Set by Initialize, not the constructor, so CreateHttpClientHandler and every download
        /// path need Initialize to have run first.
        /// </summary>
        private ConnectionSettings connectionSettings;
        private TreeView treeView1;
        private DataManager dataManager;
        /// <summary>
        /// Saved hotkeys keyed by tree-node FullPath, for example "RemoteData\Folder\Template";
        /// used to re-bind keys to the freshly built Template objects after every reload.
        /// </summary>
        private Dictionary<string, Keys> savedHotkeys;
        /// <summary>
        /// Shared with the caller: maps a key to the Template it pastes; entries owned by the old
        /// remote branch are removed and re-added on each reload.
        /// </summary>
        private Dictionary<Keys, Template> hotkeys;
        /// <summary>
        /// Guards ConnectNetworkDatabase against overlapping runs, for example a second call
        /// arriving while a download is still awaited.
        /// </summary>
        private bool isConnecting;

        /// <summary>
        /// Stores the UI controls only; settings, data manager and saved hotkeys arrive later
        /// through Initialize.
        /// </summary>
        public NetworkManager(TreeView treeView, ProgressBar progressBar, Timer updateTimer, Button NetworkDataBase, Dictionary<Keys, Template> hotkeys)
        {
            treeView1 = treeView;
            this.progressBar = progressBar;
            this.updateTimer = updateTimer;
            this.NetworkDataBase = NetworkDataBase;
            this.hotkeys = hotkeys;
        }

        /// <summary>
        /// Transport chosen from the DatabasePath prefix; Unsupported makes DownloadRemoteDatabase
        /// throw.
        /// </summary>
        private enum UriType
        {
            Http,
            Ftp,
            Unc,
            Unsupported
        }

        private UriType GetUriType(string uri)
        {
            if (uri.StartsWith("http://") || uri.StartsWith("https://"))
                return UriType.Http;
            if (uri.StartsWith("ftp://"))
                return UriType.Ftp;
            if (uri.StartsWith("\\\\"))
                return UriType.Unc;
            return UriType.Unsupported;
        }

        /// <summary>
        /// True only while ConnectNetworkDatabase is awaiting a download.
        /// </summary>
        public bool IsConnecting => isConnecting;

        /// <summary>
        /// Must run before any connect, since it supplies the settings every download path reads.
        /// The cached tree is drawn first, so the user sees the last saved data even if the network
        /// attempt later fails.
        /// </summary>
        public void Initialize(ConnectionSettings connectionSettings, DataManager dataManager, Dictionary<string, Keys> savedHotkeys)
        {
            this.connectionSettings = connectionSettings;
            this.dataManager = dataManager;
            this.savedHotkeys = savedHotkeys;

            LoadRemoteDataIntoTreeView();

            // Auto-connect needs a path plus either a username or domain authentication; with
            // neither, the timer stays stopped and only the cached data is shown.
            if (!string.IsNullOrEmpty(connectionSettings.DatabasePath))
            {
                if (!string.IsNullOrEmpty(connectionSettings.Username) || connectionSettings.UseDomainAuth)
                {
                    // Passes false so a failure at startup raises no message box; the call can
                    // return at its first pending await, so the timer may start before the
                    // download finishes.
                    ConnectNetworkDatabase(connectionSettings, false);
                    updateTimer.Start();
                }
            }
        }

        /// <summary>
        /// Defaults to the Windows logon credentials; an explicit username replaces them only when
        /// domain authentication is off, and the password may be empty. An enabled proxy always
        /// authenticates with the default credentials, and ProxyAddress must be an absolute URI or
        /// the Uri constructor throws.
        /// </summary>
        private HttpClientHandler CreateHttpClientHandler()
        {
            var handler = new HttpClientHandler
            {
                UseDefaultCredentials = true
            };

            if (!connectionSettings.UseDomainAuth && !string.IsNullOrEmpty(connectionSettings.Username))
            {
                handler.UseDefaultCredentials = false;
                handler.Credentials = new NetworkCredential(connectionSettings.Username, connectionSettings.Password);
            }

            if (connectionSettings.ProxyEnabled && !string.IsNullOrEmpty(connectionSettings.ProxyAddress))
            {
                handler.Proxy = new WebProxy
                {
                    Address = new Uri(connectionSettings.ProxyAddress),
                    BypassProxyOnLocal = false,
                    UseDefaultCredentials = true
                };
                handler.UseProxy = true;
            }
            return handler;
        }

        /// <summary>
        /// A call made while another is running returns at once with no effect. Whether the
        /// download succeeds or fails, the tree is reloaded from the cached file and the button
        /// shows the result; showMessage only controls the message boxes. Download errors are
        /// caught here and do not reach the caller.
        /// </summary>
        public async void ConnectNetworkDatabase(ConnectionSettings settings, bool showMessage = true)
        {
            if (isConnecting)
            {
                return;
            }

            try
            {
                isConnecting = true;
                progressBar.Visible = true;

                // Throws NotSupportedException for an unsupported path; each downloader wraps its
                // own errors in a plain Exception carrying the original message.
                await DownloadRemoteDatabase(settings);

                progressBar.Visible = false;
                if (showMessage)
                {
                    MessageBox.Show("База данных и вложения успешно загружены.", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                LoadRemoteDataIntoTreeView();
                UpdateConnectButton(true);
            }
            catch (Exception ex)
            {
                progressBar.Visible = false;
                if (showMessage)
                {
                    MessageBox.Show($"Ошибка загрузки базы данных: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                // Still redraws from whatever RemoteData.json is on disk, which may be the copy
                // from an earlier successful download.
                LoadRemoteDataIntoTreeView();
                UpdateConnectButton(false);
            }
            finally
            {
                // Cleared in finally so that a failed attempt does not block later ones.
                isConnecting = false;
            }
        }

        /// <summary>
        /// When called off the button's UI thread it re-enters itself there through BeginInvoke and
        /// returns without waiting for the update.
        /// </summary>
        public void UpdateConnectButton(bool isConnected)
        {
            if (NetworkDataBase.InvokeRequired)
            {
                NetworkDataBase.BeginInvoke(new Action<bool>(UpdateConnectButton), isConnected);
            }
            else
            {
                NetworkDataBase.Text = isConnected ? "Подключено к базе" : "Подключиться к базе";
                NetworkDataBase.Image = isConnected ? Properties.Resources.connect : Properties.Resources.disconnect;
                NetworkDataBase.Refresh();
            }
        }

        /// <summary>
        /// The UNC branch is synchronous and runs entirely on the calling thread.
        /// </summary>
        private async Task DownloadRemoteDatabase(ConnectionSettings settings)
        {
            UriType uriType = GetUriType(settings.DatabasePath);
            switch (uriType)
            {
                case UriType.Http:
                    await DownloadFromHttp(settings);
                    break;
                case UriType.Ftp:
                    await DownloadFromFtp(settings);
                    break;
                case UriType.Unc:
                    DownloadFromUnc(settings);
                    break;
                default:
                    throw new NotSupportedException($"URI type {uriType} is not supported.");
            }
        }

        /// <summary>
        /// Downloads only when IsRemoteDataUpdated reports the remote file as newer than the cached
        /// one; otherwise nothing, attachments included, is fetched. Attachments come from
        /// templates both inside folders and at the top level, de-duplicated by name, and each one
        /// is fetched again even if a local copy exists.
        /// </summary>
        private async Task DownloadFromHttp(ConnectionSettings settings)
        {
            using (var handler = CreateHttpClientHandler())
            using (var httpClient = new HttpClient(handler))
            {
                string remoteDataFileName = Path.Combine(Application.StartupPath, "RemoteData.json");
                string remoteAttachesPath = Path.Combine(Application.StartupPath, "RemoteAttaches");

                try
                {
                    // HEAD request compared against Last-Modified; a non-success status or a
                    // missing header counts as updated.
                    if (await IsRemoteDataUpdated(httpClient, settings, remoteDataFileName))
                    {
                        Uri remoteDataUri = GetRemoteUri(settings.DatabasePath, "RemoteData.json");
                        string remoteData = await httpClient.GetStringAsync(remoteDataUri);

                        if (!Directory.Exists(remoteAttachesPath))
                        {
                            Directory.CreateDirectory(remoteAttachesPath);
                        }

                        Data remoteDataObject = JsonConvert.DeserializeObject<Data>(remoteData);
                        // For example, two templates both listing "a.pdf" and one listing "b.png"
                        // give ["a.pdf", "b.png"], so the progress bar Maximum becomes 2.
                        List<string> attachedFiles = remoteDataObject.Folders
                            .SelectMany(f => f.Templates).Concat(remoteDataObject.Templates)
                            .SelectMany(t => t.AttachedFiles)
                            .Distinct()
                            .ToList();
                        // Saved only once it reads as data, so a bad file never replaces the cached one.
                        await Task.Run(() => File.WriteAllText(remoteDataFileName, remoteData));

                        // Skipped entries are counted as well, so the bar ends exactly at Maximum;
                        // with no attachments both stay at 0.
                        progressBar.Maximum = attachedFiles.Count;
                        progressBar.Value = 0;

                        foreach (var attachFileName in attachedFiles)
                        {
                            // Null for an empty name or one that resolves outside RemoteAttaches;
                            // such entries are counted but not fetched.
                            string localAttachFilePath = GetAttachLocalPath(remoteAttachesPath, attachFileName);
                            if (localAttachFilePath == null)
                            {
                                progressBar.Value++;
                                continue;
                            }
                            // The name is used as written, joined under RemoteAttaches/ of the
                            // database folder.
                            Uri attachFileUri = GetRemoteUri(settings.DatabasePath, "RemoteAttaches/" + attachFileName);
                            byte[] attachData = await httpClient.GetByteArrayAsync(attachFileUri);
                            await Task.Run(() => File.WriteAllBytes(localAttachFilePath, attachData));
                            progressBar.Value++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Rewraps every failure as a plain Exception, keeping only the message text
                    // that ConnectNetworkDatabase displays.
                    throw new Exception($"Ошибка при проверке обновлений: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Unlike the HTTP path this always downloads, without consulting IsRemoteDataUpdated, and
        /// its WebClient calls block the calling thread. Credentials are set only when both
        /// username and password are non-empty; domain authentication plays no part here.
        /// </summary>
        private async Task DownloadFromFtp(ConnectionSettings settings)
        {
            string remoteDataFileName = Path.Combine(Application.StartupPath, "RemoteData.json");
            string remoteAttachesPath = Path.Combine(Application.StartupPath, "RemoteAttaches");

            try
            {
                using WebClient ftpClient = new WebClient();

                if (settings.ProxyEnabled && !string.IsNullOrEmpty(settings.ProxyAddress))
                {
                    ftpClient.Proxy = new WebProxy(settings.ProxyAddress);
                }

                if (!string.IsNullOrEmpty(settings.Username) && !string.IsNullOrEmpty(settings.Password))
                {
                    ftpClient.Credentials = new NetworkCredential(settings.Username, settings.Password);
                }

                Uri remoteDataUri = GetRemoteUri(settings.DatabasePath, "RemoteData.json");
                // Kept as raw bytes so the cache file is written exactly as received; the text is
                // decoded separately for parsing.
                byte[] remoteDataBytes = ftpClient.DownloadData(remoteDataUri);

                if (!Directory.Exists(remoteAttachesPath))
                {
                    Directory.CreateDirectory(remoteAttachesPath);
                }

                string remoteData;
                // StreamReader decodes as UTF-8 unless a byte-order mark indicates another
                // encoding.
                using (StreamReader reader = new StreamReader(new MemoryStream(remoteDataBytes)))
                {
                    remoteData = await reader.ReadToEndAsync();
                }

                Data remoteDataObject = JsonConvert.DeserializeObject<Data>(remoteData);
                List<string> attachedFiles = remoteDataObject.Folders
                    .SelectMany(f => f.Templates).Concat(remoteDataObject.Templates)
                    .SelectMany(t => t.AttachedFiles)
                    .Distinct()
                    .ToList();
                // Written only after parsing succeeded, as on the HTTP path, so unparseable data
                // leaves the previous cache in place.
                File.WriteAllBytes(remoteDataFileName, remoteDataBytes);

                progressBar.Maximum = attachedFiles.Count;
                progressBar.Value = 0;

                foreach (var attachFileName in attachedFiles)
                {
                    string localAttachFilePath = GetAttachLocalPath(remoteAttachesPath, attachFileName);
                    if (localAttachFilePath == null)
                    {
                        progressBar.Value++;
                        continue;
                    }
                    Uri attachFileUri = GetRemoteUri(settings.DatabasePath, "RemoteAttaches/" + attachFileName);

                    // DownloadFile overwrites an existing local copy.
                    ftpClient.DownloadFile(attachFileUri, localAttachFilePath);
                    progressBar.Value++;
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Ошибка при проверке обновлений: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads straight from the share under the current Windows identity; the configured
        /// username and password are not used, and it always copies without a timestamp check.
        /// </summary>
        private void DownloadFromUnc(ConnectionSettings settings)
        {
            string remoteDataFileName = Path.Combine(Application.StartupPath, "RemoteData.json");
            string remoteAttachesPath = Path.Combine(Application.StartupPath, "RemoteAttaches");

            try
            {
                // For "\\server\share\" or "\\server\share" this gives
                // "\\server\share\RemoteData.json".
                string remoteDataPath = Path.Combine(settings.DatabasePath.TrimEnd('\\') + "\\RemoteData.json");

                if (!Directory.Exists(remoteAttachesPath))
                {
                    Directory.CreateDirectory(remoteAttachesPath);
                }

                string remoteData = File.ReadAllText(remoteDataPath);
                Data remoteDataObject = JsonConvert.DeserializeObject<Data>(remoteData);
                List<string> attachedFiles = remoteDataObject.Folders
                    .SelectMany(f => f.Templates).Concat(remoteDataObject.Templates)
                    .SelectMany(t => t.AttachedFiles)
                    .Distinct()
                    .ToList();
                // Copied only after the text parsed; overwrite is allowed so the previous cache is
                // replaced.
                File.Copy(remoteDataPath, remoteDataFileName, true);

                progressBar.Maximum = attachedFiles.Count;
                progressBar.Value = 0;

                foreach (var attachFileName in attachedFiles)
                {
                    string localAttachFilePath = GetAttachLocalPath(remoteAttachesPath, attachFileName);
                    if (localAttachFilePath == null)
                    {
                        progressBar.Value++;
                        continue;
                    }
                    // Source is DatabasePath\RemoteAttaches\name; the overwrite flag replaces an
                    // existing local file.
                    File.Copy(Path.Combine(settings.DatabasePath, "RemoteAttaches", attachFileName), localAttachFilePath, true);
                    progressBar.Value++;
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Ошибка при проверке обновлений: {ex.Message}");
            }
        }

        /// <summary>
        /// The database path names a folder, with or without its trailing slash.
        /// </summary>
        private static Uri GetRemoteUri(string databasePath, string fileName)
        {
            return new Uri(new Uri(databasePath.TrimEnd('/') + "/"), fileName);
        }

        /// <summary>
        /// Returns the absolute local path of an attachment, or null when the name is empty or,
        /// once ".." parts and rooted names are resolved, lands outside the attachments folder. For
        /// example "docs\a.pdf" maps inside RemoteAttaches, while "..\x.exe" or "C:\x.txt" give
        /// null.
        /// </summary>
        private static string GetAttachLocalPath(string attachesPath, string attachFileName)
        {
            if (string.IsNullOrEmpty(attachFileName))
                return null;
            // The trailing separator stops a sibling folder such as "RemoteAttachesX" from passing
            // the prefix test; the comparison ignores case, as Windows paths do.
            string basePath = Path.GetFullPath(attachesPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(basePath, attachFileName));
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) ? fullPath : null;
        }

        /// <summary>
        /// Answers true unless a remote timestamp is known and is no newer than the local file's.
        /// For a missing local file GetLastWriteTimeUtc returns a very early default time, so any
        /// real remote time counts as newer; an Unsupported type falls through to true.
        /// </summary>
        private async Task<bool> IsRemoteDataUpdated(HttpClient httpClient, ConnectionSettings settings, string localDataPath)
        {
            UriType uriType = GetUriType(settings.DatabasePath);
            switch (uriType)
            {
                case UriType.Http:
                    Uri remoteDataUri = GetRemoteUri(settings.DatabasePath, "RemoteData.json");
                    HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Head, remoteDataUri);
                    HttpResponseMessage response = await httpClient.SendAsync(request);
                    if (response.IsSuccessStatusCode)
                    {
                        // A server that sends no Last-Modified leaves this empty, and the file is
                        // then downloaded on every call.
                        DateTimeOffset? remoteModified = response.Content.Headers.LastModified;
                        if (remoteModified.HasValue)
                        {
                            DateTime localModified = File.GetLastWriteTimeUtc(localDataPath);
                            if (localModified >= remoteModified.Value.UtcDateTime)
                            {
                                return false;
                            }
                        }
                    }
                    break;
                case UriType.Ftp:
                    Uri ftpUri = GetRemoteUri(settings.DatabasePath, "RemoteData.json");
                    FtpWebRequest ftpRequest = (FtpWebRequest)WebRequest.Create(ftpUri);
                    ftpRequest.Method = WebRequestMethods.Ftp.GetDateTimestamp;
                    if (settings.ProxyEnabled && !string.IsNullOrEmpty(settings.ProxyAddress))
                    {
                        ftpRequest.Proxy = new WebProxy(settings.ProxyAddress);
                    }
                    if (!string.IsNullOrEmpty(settings.Username) && !string.IsNullOrEmpty(settings.Password))
                    {
                        ftpRequest.Credentials = new NetworkCredential(settings.Username, settings.Password);
                    }

                    // Only the timestamp is read, and the response is closed before the
                    // comparison; a failed request throws to the caller.
                    FtpWebResponse ftpResponse = (FtpWebResponse)await ftpRequest.GetResponseAsync();
                    DateTime remoteFileTime = ftpResponse.LastModified;
                    ftpResponse.Close();

                    if (File.GetLastWriteTimeUtc(localDataPath) >= remoteFileTime)
                    {
                        return false;
                    }
                    break;
                case UriType.Unc:
                    // A missing remote file also yields the early default time, so the comparison
                    // then returns false and nothing is fetched.
                    string remoteDataFilePath = settings.DatabasePath.TrimEnd('\\') + "\\RemoteData.json";
                    DateTime remoteFileModification = File.GetLastWriteTimeUtc(remoteDataFilePath);
                    if (File.GetLastWriteTimeUtc(localDataPath) >= remoteFileModification)
                    {
                        return false;
                    }
                    break;
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the "RemoteData" branch from the cached file and restores the user's selection
        /// by FullPath. Without a cache file it does nothing and leaves any existing branch as it
        /// is; a cache that fails to parse throws to the caller before BeginUpdate.
        /// </summary>
        private void LoadRemoteDataIntoTreeView()
        {
            // Captured before the branch is removed, because the old nodes are discarded below.
            var selectedNode = treeView1.SelectedNode;
            string selectedNodePath = selectedNode?.FullPath;

            string remoteDataFileName = Path.Combine(Application.StartupPath, "RemoteData.json");
            if (File.Exists(remoteDataFileName))
            {
                Data remoteData = JsonConvert.DeserializeObject<Data>(File.ReadAllText(remoteDataFileName));

                treeView1.BeginUpdate();
                try
                {
                    // Only a top-level node with the text "RemoteData" is matched.
                    TreeNode existingNode = treeView1.Nodes.Cast<TreeNode>().FirstOrDefault(n => n.Text == "RemoteData");
                    if (existingNode != null)
                    {
                        // The old branch's templates give up their hotkeys to the new objects below.
                        foreach (var saved in savedHotkeys)
                        {
                            // An entry is removed only if it still points to the exact stale
                            // Template object, so a key that another template holds is left alone.
                            if (FindNodeByFullPath(existingNode.Nodes, saved.Key)?.Tag is Template stale && hotkeys.TryGetValue(saved.Value, out Template held) && held == stale)
                                hotkeys.Remove(saved.Value);
                        }
                        treeView1.Nodes.Remove(existingNode);
                    }

                    // Its Tag is a string, so neither Template nor Folder type tests match the
                    // root.
                    TreeNode rootNode = new TreeNode("RemoteData") { Tag = "RemoteData" };
                    // Inserted at index 0 so the remote branch sits above the other top-level
                    // nodes.
                    treeView1.Nodes.Insert(0, rootNode);
                    foreach (var folder in remoteData.Folders)
                    {
                        // Image index 0 marks folders and 1 marks templates.
                        TreeNode folderNode = new TreeNode(folder.Name) { Tag = folder, ImageIndex = 0, SelectedImageIndex = 0 };
                        rootNode.Nodes.Add(folderNode);
                        foreach (var template in folder.Templates)
                        {
                            TreeNode templateNode = new TreeNode(template.Name) { Tag = template, ImageIndex = 1, SelectedImageIndex = 1 };
                            folderNode.Nodes.Add(templateNode);
                        }
                    }

                    foreach (var template in remoteData.Templates)
                    {
                        TreeNode templateNode = new TreeNode(template.Name) { Tag = template, ImageIndex = 1, SelectedImageIndex = 1 };
                        rootNode.Nodes.Add(templateNode);
                    }

                    // Runs once the whole branch exists, because matching is by FullPath, which
                    // depends on each node's parents.
                    ApplyHotkeysToNodes(rootNode.Nodes, savedHotkeys);

                    treeView1.ExpandAll();

                    // If the old path no longer exists after the reload, no node is explicitly
                    // selected.
                    if (!string.IsNullOrEmpty(selectedNodePath))
                    {
                        TreeNode nodeToSelect = FindNodeByFullPath(treeView1.Nodes, selectedNodePath);
                        if (nodeToSelect != null)
                        {
                            treeView1.SelectedNode = nodeToSelect;
                            nodeToSelect.EnsureVisible();
                        }
                    }
                }
                finally
                {
                    treeView1.EndUpdate();
                }
            }
        }

        /// <summary>
        /// Walks every depth. A Template whose FullPath has a saved key gets that Hotkey, but is
        /// registered in the shared map only if the key is free; otherwise the earlier owner keeps
        /// the key and this template just carries the value.
        /// </summary>
        private void ApplyHotkeysToNodes(TreeNodeCollection nodes, Dictionary<string, Keys> hotkeysByPath)
        {
            foreach (TreeNode node in nodes)
            {
                if (node.Tag is Template template && hotkeysByPath.TryGetValue(node.FullPath, out Keys hotkey))
                {
                    template.Hotkey = hotkey;

                    if (!hotkeys.ContainsKey(hotkey))
                    {
                        hotkeys[hotkey] = template;
                    }
                }
                ApplyHotkeysToNodes(node.Nodes, hotkeysByPath);
            }
        }

        /// <summary>
        /// Depth-first search returning the first node in tree order whose FullPath matches
        /// exactly, or null.
        /// </summary>
        private TreeNode FindNodeByFullPath(TreeNodeCollection nodes, string fullPath)
        {
            foreach (TreeNode node in nodes)
            {
                if (node.FullPath == fullPath)
                {
                    return node;
                }
                var foundNode = FindNodeByFullPath(node.Nodes, fullPath);
                if (foundNode != null)
                {
                    return foundNode;
                }
            }
            return null;
        }
    }
}
