using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EasyPaste.Tests
{
    /// <summary>
    /// Runs a test on a UI thread in the program's folder, reaches the main window's parts, and
    /// answers the message boxes and dialogs that the program opens.
    /// </summary>
    public static class Ui
    {
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        public static readonly string AppDir = Application.StartupPath;

        /// <summary>
        /// Mono's Windows Forms context posts to the thread that first made it, so every test runs
        /// on this one STA thread, as the program runs on one.
        /// </summary>
        private static readonly BlockingCollection<Action> uiQueue = StartUiThread();

        private static BlockingCollection<Action> StartUiThread()
        {
            var queue = new BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                LanguageManager.SetLanguage("ru");
                foreach (var work in queue.GetConsumingEnumerable()) work();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return queue;
        }

        /// <summary>
        /// Runs the body on the UI thread, after removing what an earlier test left in the
        /// program's folder.
        /// </summary>
        public static void Run(Action body)
        {
            Directory.SetCurrentDirectory(AppDir);
            foreach (var file in new[] { "Data.json", "Settings.json", "RemoteData.json", "license.dat" })
            {
                File.Delete(Path.Combine(AppDir, file));
            }
            foreach (var dir in new[] { "Attaches", "RemoteAttaches" })
            {
                if (Directory.Exists(Path.Combine(AppDir, dir))) Directory.Delete(Path.Combine(AppDir, dir), true);
            }
            Exception error = null;
            var done = new ManualResetEventSlim();
            uiQueue.Add(() =>
            {
                try { body(); }
                catch (Exception ex) { error = ex; }
                finally
                {
                    foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
                    done.Set();
                }
            });
            Assert.True(done.Wait(TimeSpan.FromMinutes(2)), "the test hung");
            if (error != null) throw new Exception(error.Message, error);
        }

        public static T Get<T>(object owner, string name)
        {
            var type = owner as Type ?? owner.GetType();
            for (; type != null; type = type.BaseType)
            {
                var field = type.GetField(name, Any);
                if (field != null) return (T)field.GetValue(owner is Type ? null : owner);
            }
            throw new MissingFieldException(owner.GetType().Name, name);
        }

        public static object Call(object owner, string name, params object[] args)
        {
            var type = owner as Type ?? owner.GetType();
            var method = type.GetMethods(Any).First(m => m.Name == name && m.GetParameters().Length == args.Length);
            return method.Invoke(owner is Type ? null : owner, args);
        }

        public static Form1 NewMainForm()
        {
            var form = new Form1();
            form.Show();
            Application.DoEvents();
            return form;
        }

        /// <summary>
        /// Loads the RemoteData branch and connects as the main window does at start in the
        /// corporate edition, with the window's own settings.
        /// </summary>
        public static void InitializeNetwork(Form1 form)
        {
            var settings = Get<ConnectionSettings>(form, "connectionSettings");
            Get<NetworkManager>(form, "networkManager").Initialize(settings, Get<DataManager>(form, "dataManager"), settings.RemoteHotkeys);
        }

        public static string NewTempFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "easypaste-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Runs the action and answers the windows that open meanwhile: each message box with the
        /// given answer, every other window through onDialog (a modal one is closed without it).
        /// Windows are handled after the timer's tick, so that a message box may open from there.
        /// Returns the message boxes' texts.
        /// </summary>
        public static List<string> Answering(Action action, DialogResult answer = DialogResult.OK, Action<Form> onDialog = null)
        {
            var messages = new List<string>();
            var seen = new HashSet<Form>(Application.OpenForms.Cast<Form>());
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && seen.Add(f)).ToList())
                {
                    if (form.GetType().Name == "MessageBoxForm")
                    {
                        messages.Add(Get<string>(form, "msgbox_text"));
                        form.DialogResult = answer;
                    }
                    else if (onDialog != null)
                    {
                        form.BeginInvoke(onDialog, form);
                    }
                    else if (form.Modal)
                    {
                        form.Close();
                    }
                }
            };
            timer.Start();
            try { action(); }
            finally { timer.Dispose(); }
            return messages;
        }

        /// <summary>
        /// Pumps messages until the condition holds, so that async work and timers go on.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out waiting");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Types a path into an open or save file dialog and presses its Open/Save button.
        /// </summary>
        public static void ChooseFile(Form dialogForm, string path)
        {
            var dialog = Get<FileDialog>(dialogForm, "owner");
            Get<ComboBox>(dialog, "fileNameComboBox").Text = path;
            Get<Button>(dialog, "openSaveButton").PerformClick();
        }

        /// <summary>
        /// Mono reads Control.ModifierKeys from the keys it has seen go down; a global hotkey
        /// arrives while Ctrl is held, so the test holds it the same way.
        /// </summary>
        public static void HoldControl(bool down)
        {
            var driver = Get<object>(Type.GetType("System.Windows.Forms.XplatUI, System.Windows.Forms"), "driver");
            Get<byte[]>(Get<object>(driver, "Keyboard"), "key_state_table")[(int)Keys.ControlKey] = (byte)(down ? 0x80 : 0);
        }

        /// <summary>
        /// Hands the main window a WM_HOTKEY for Ctrl+key, as Windows does for a registered hotkey.
        /// </summary>
        public static void SendHotkey(Form1 form, Keys key)
        {
            var message = Message.Create(form.Handle, GlobalHotkeyManager.WM_HOTKEY, (IntPtr)(int)key, (IntPtr)(((int)key << 16) | 0x0002));
            HoldControl(true);
            try { Call(form, "WndProc", message); }
            finally { HoldControl(false); }
        }
    }
}
