/*
 * Drives the main window's network database through its click and timer handlers by reflection,
 * with message boxes and dialogs answered by Ui.Answering. Each test builds a database folder
 * holding RemoteData.json and a RemoteAttaches folder. The folder is either reached as a UNC path
 * or served over HTTP by FileServer. The test then connects and checks the tree, the copied
 * attachments and the button caption. Connect and AssertRemoteDataArrived hold the steps the tests
 * share, and TwoTemplates gives the data whose shape AssertRemoteDataArrived expects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Newtonsoft.Json;
using Xunit;

namespace EasyPaste.Tests
{
    /// <summary>
    /// The corporate edition's network database and archive, reached behind the licence gate
    /// through the main window's handlers, as its hidden buttons would.
    /// </summary>
    public class NetworkTests
    {
        /// <summary>
        /// A template with an attachment inside a folder, and one at the top level.
        /// </summary>
        private static Data TwoTemplates() => new Data
        {
            Folders = new List<Folder> { new Folder { Name = "Sales", Templates = { new Template { Name = "Offer", Content = "offer", AttachedFiles = { "offer.txt" } } } } },
            Templates = new List<Template> { new Template { Name = "Hello", Content = "hello", Index = 1, AttachedFiles = { "hello.txt" } } }
        };

        /// <summary>
        /// Invokes the named handler with a null sender, as a button or timer would, then pumps
        /// messages until the network manager stops connecting so the test never reads a
        /// half-finished load; returns the texts of the message boxes shown meanwhile, each
        /// answered with OK.
        /// </summary>
        private static List<string> Connect(Form1 form, string handler)
        {
            var networkManager = Ui.Get<NetworkManager>(form, "networkManager");
            return Ui.Answering(() =>
            {
                Ui.Call(form, handler, null, EventArgs.Empty);
                Ui.WaitFor(() => !networkManager.IsConnecting);
            });
        }

        private static void AssertRemoteDataArrived(Form1 form)
        {
            // The RemoteData branch must be the first root node, and its children must be Sales
            // then Hello, the folder and top-level template of TwoTemplates.
            var remote = form.TreeViewControl.Nodes[0];
            Assert.Equal("RemoteData", remote.Text);
            Assert.Equal(new[] { "Sales", "Hello" }, remote.Nodes.Cast<TreeNode>().Select(n => n.Text));
            Assert.Equal("Offer", remote.Nodes[0].Nodes[0].Text);
            // Attachments must have been copied into the program's own RemoteAttaches folder,
            // which Ui.Run empties before each test, so these files can only come from this
            // connect.
            Assert.Equal("offer", File.ReadAllText(Path.Combine(Ui.AppDir, "RemoteAttaches", "offer.txt")));
            Assert.Equal("hello", File.ReadAllText(Path.Combine(Ui.AppDir, "RemoteAttaches", "hello.txt")));
            // The caption shows the connected state; the failing tests check the disconnected
            // caption instead.
            Assert.Equal("Подключено к базе", Ui.Get<Button>(form, "NetworkDataBase").Text);
        }

        [Fact]
        public void SettingsDialogSavesAUncPathAndTheDatabaseButtonConnects()
        {
            Ui.Run(() =>
            {
                string database = Ui.NewTempFolder();
                Directory.CreateDirectory(Path.Combine(database, "RemoteAttaches"));
                File.WriteAllText(Path.Combine(database, "RemoteData.json"), JsonConvert.SerializeObject(TwoTemplates()));
                File.WriteAllText(Path.Combine(database, "RemoteAttaches", "offer.txt"), "offer");
                File.WriteAllText(Path.Combine(database, "RemoteAttaches", "hello.txt"), "hello");
                // Builds a UNC form of the temp folder, turning /tmp/easypaste-x into
                // \\tmp\easypaste-x; the successful connect below depends on the program resolving
                // it back to the same folder.
                string uncPath = @"\\" + database.TrimStart('/').Replace('/', '\\');
                var form = Ui.NewMainForm();
                // Runs the corporate start-up network setup with the window's current settings
                // before the settings dialog changes them.
                Ui.InitializeNetwork(form);

                // The settings button opens a dialog that Answering's timer hands to onDialog,
                // which fills in the path and user name and accepts through the dialog's
                // AcceptButton.
                Ui.Answering(Ui.Get<Button>(form, "buttonSettings").PerformClick, onDialog: dialog =>
                {
                    dialog.Controls.Find("databasePath", true)[0].Text = uncPath;
                    dialog.Controls.Find("username", true)[0].Text = "user";
                    ((Button)dialog.AcceptButton).PerformClick();
                });
                // Accepting the dialog must have written Settings.json into the program folder;
                // AutoUpdate stays false because the test never set it.
                var saved = JsonConvert.DeserializeObject<ConnectionSettings>(File.ReadAllText(Path.Combine(Ui.AppDir, "Settings.json")));
                Assert.Equal(uncPath, saved.DatabasePath);
                Assert.Equal("user", saved.Username);
                Assert.False(saved.AutoUpdate);

                // Exactly one message box is expected, the success message.
                var messages = Connect(form, "NetworkDataBase_Click");
                Assert.Equal(new[] { "База данных и вложения успешно загружены." }, messages);
                AssertRemoteDataArrived(form);
            });
        }

        [Fact]
        public void HttpDatabaseFolderWithCredentialsKeepsTheCachedDataWhenItsDataIsBad()
        {
            Ui.Run(() =>
            {
                string site = Ui.NewTempFolder(), database = Path.Combine(site, "db");
                Directory.CreateDirectory(Path.Combine(database, "RemoteAttaches"));
                // The served RemoteData.json is not valid JSON while the attachments are fine, so
                // only the data load fails.
                File.WriteAllText(Path.Combine(database, "RemoteData.json"), "{ not json");
                File.WriteAllText(Path.Combine(database, "RemoteAttaches", "offer.txt"), "offer");
                File.WriteAllText(Path.Combine(database, "RemoteAttaches", "hello.txt"), "hello");
                string cached = JsonConvert.SerializeObject(TwoTemplates());
                // A good cached copy in the program folder, which the failed load must leave
                // exactly as it was.
                File.WriteAllText(Path.Combine(Ui.AppDir, "RemoteData.json"), cached);
                var form = Ui.NewMainForm();
                Ui.InitializeNetwork(form);
                // Serves the site folder over HTTP and demands these credentials, so a connect
                // succeeds only if the settings' user name and password are sent.
                using (var server = new FileServer(site, credential: new NetworkCredential("user", "secret")))
                {
                    var settings = Ui.Get<ConnectionSettings>(form, "connectionSettings");
                    // The window's own settings object is changed in place after
                    // InitializeNetwork, and both connects below read the address and credentials
                    // from it.
                    settings.DatabasePath = server.Url + "db";
                    settings.Username = "user";
                    settings.Password = "secret";

                    // The single message is the load error with the exception text appended, so
                    // only its prefix is compared.
                    Assert.StartsWith("Ошибка загрузки базы данных: ", Connect(form, "NetworkDataBase_Click").Single());
                    Assert.Equal(cached, File.ReadAllText(Path.Combine(Ui.AppDir, "RemoteData.json")));
                    Assert.Equal(new[] { "Sales", "Hello" }, form.TreeViewControl.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
                    Assert.Equal("Подключиться к базе", Ui.Get<Button>(form, "NetworkDataBase").Text);

                    // Once the served file holds good data, the same connect succeeds, so the
                    // failure left nothing that blocks a retry.
                    File.WriteAllText(Path.Combine(database, "RemoteData.json"), cached);
                    Assert.Equal(new[] { "База данных и вложения успешно загружены." }, Connect(form, "NetworkDataBase_Click"));
                }
                // Checked after the server is disposed, since the data and attachments were
                // already copied locally.
                AssertRemoteDataArrived(form);
            });
        }

        [Fact]
        public void TimerRefreshOfAnUnreachableDatabaseStaysDisconnectedAndSilent()
        {
            Ui.Run(() =>
            {
                var form = Ui.NewMainForm();
                // Nothing exists at this UNC path, and InitializeNetwork is never called in this
                // test.
                Ui.Get<ConnectionSettings>(form, "connectionSettings").DatabasePath = @"\\tmp\no-such-database";
                // A failed timer refresh shows no message box, unlike the failed button connect
                // above, and adds no RemoteData node.
                Assert.Empty(Connect(form, "updateTimer_Tick"));
                Assert.Equal("Подключиться к базе", Ui.Get<Button>(form, "NetworkDataBase").Text);
                Assert.Empty(form.TreeViewControl.Nodes);
            });
        }

        [Fact]
        public void ArchiveOfChosenTemplatesServesAsTheNetworkDatabase()
        {
            Ui.Run(() =>
            {
                var data = TwoTemplates();
                // Adds a subfolder with its own attachment, so the archive is checked to take in
                // templates nested below a chosen folder.
                data.Folders[0].SubFolders.Add(new Folder { Name = "Old", Templates = { new Template { Name = "Old offer", AttachedFiles = { "old.txt" } } } });
                File.WriteAllText(Path.Combine(Ui.AppDir, "Data.json"), JsonConvert.SerializeObject(data));
                Directory.CreateDirectory(Path.Combine(Ui.AppDir, "Attaches"));
                File.WriteAllText(Path.Combine(Ui.AppDir, "Attaches", "old.txt"), "old");
                File.WriteAllText(Path.Combine(Ui.AppDir, "Attaches", "offer.txt"), "offer");
                File.WriteAllText(Path.Combine(Ui.AppDir, "Attaches", "hello.txt"), "hello");
                string database = Ui.NewTempFolder();
                string archive = Path.Combine(database, "RemoteData.zip");
                var form = Ui.NewMainForm();

                // The archive handler opens two windows in turn: a SelectionForm, answered by
                // checking the templates to archive, then a file dialog given the archive path.
                Ui.Answering(() => Ui.Call(form, "buttonArchive_Click", null, EventArgs.Empty), onDialog: dialog =>
                {
                    if (dialog is SelectionForm selection)
                    {
                        // Only root nodes are checked, so old.txt reaches the archive only if the
                        // program takes in the subfolder of a checked folder.
                        foreach (TreeNode node in Ui.Get<TreeView>(selection, "treeView").Nodes) node.Checked = true;
                        Ui.Get<Button>(selection, "okButton").PerformClick();
                    }
                    else
                    {
                        Ui.ChooseFile(dialog, archive);
                    }
                });
                // Unpacking into the folder that will be served gives the RemoteData.json and
                // RemoteAttaches layout a connect reads.
                ZipFile.ExtractToDirectory(archive, database);
                Assert.Equal("old", File.ReadAllText(Path.Combine(database, "RemoteAttaches", "old.txt")));

                using (var server = new FileServer(database))
                {
                    // The address is set before InitializeNetwork so setup starts with it; the
                    // connect's messages are not compared, only what arrived.
                    Ui.Get<ConnectionSettings>(form, "connectionSettings").DatabasePath = server.Url;
                    Ui.InitializeNetwork(form);
                    Connect(form, "NetworkDataBase_Click");
                }
                AssertRemoteDataArrived(form);
            });
        }
    }
}
