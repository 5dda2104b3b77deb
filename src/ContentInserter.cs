/*
 * Pastes a template into the window that was active before this app took focus, by filling the
 * clipboard and then sending a paste to that window after a delay. The isInsertingContent flag
 * blocks overlapping insertions; it is set at the start and cleared only inside the delayed
 * callbacks, which run on the UI thread through Invoke. For the two process names checked, RTF is
 * preferred over plain text, and attached files follow as a second, file-drop paste. The folder
 * those files come from depends on whether the template's tree node sits under a node named
 * "RemoteData".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using EasyPaste;
using System.Collections.Specialized;

public class ContentInserter
{
    /// <summary>
    /// While true, further calls return at once, so a second trigger during the 200 or 800 ms waits
    /// is ignored rather than queued.
    /// </summary>
    private bool isInsertingContent = false;

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();
    public void InsertTemplateContent(Form1 currentForm, Template template)
    {
        if (isInsertingContent)
            return;

        isInsertingContent = true;

        // The window recorded by the form wins; the current foreground window is used only when
        // nothing was recorded (IntPtr.Zero).
        IntPtr targetWindow = currentForm.lastActiveWindow;
        if (targetWindow == IntPtr.Zero)
        {
            targetWindow = GetForegroundWindow();
        }

        string activeProcessName = WinAPI.GetProcessNameByWindowHandle(targetWindow);

        WinAPI.SetForegroundWindow(targetWindow);

        // Only these two process names, compared ignoring case, get RTF and attachments; every
        // other process gets plain Unicode text and no files.
        if (activeProcessName.Equals("OUTLOOK", StringComparison.OrdinalIgnoreCase) ||
            activeProcessName.Equals("WINWORD", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrEmpty(template.RtfContent))
            {
                WinAPI.ClearClipboard();
                WinAPI.SetClipboardText(template.RtfContent, TextDataFormat.Rtf);
            }
            else
            {
                WinAPI.ClearClipboard();
                WinAPI.SetClipboardText(template.Content, TextDataFormat.UnicodeText);
            }

            // The delay gives the target window time to come to the front before the paste; when
            // files follow, the flag is left true so the 800 ms callback still owns the reset.
            Task.Delay(200).ContinueWith(t =>
            {
                currentForm.Invoke(new Action(() =>
                {
                    WinAPI.PasteClipboardToWindow(targetWindow);
                    isInsertingContent = template.AttachedFiles.Count > 0;
                }));
            });

            // Files go in a second paste 800 ms later, after the text paste at 200 ms; the flag is
            // reset only by this paste.
            if (template.AttachedFiles.Count > 0)
            {
                Task.Delay(800).ContinueWith(t =>
                {
                    currentForm.Invoke(new Action(() =>
                    {
                        // The folder name is relative, so GetFullPath resolves it against the
                        // current working directory; for example "a.pdf" on a template under
                        // "RemoteData" becomes <current dir>\RemoteAttaches\a.pdf.
                        string basePath = IsRemoteTemplate(template, currentForm.TreeViewControl) ? "RemoteAttaches" : "Attaches";

                        var filesToCopy = template.AttachedFiles.Select(file => Path.GetFullPath(Path.Combine(basePath, file))).ToArray();
                        var fileDropList = new StringCollection();
                        fileDropList.AddRange(filesToCopy);
                        // This replaces the template text on the clipboard, so after insertion the
                        // clipboard holds only the file list.
                        Clipboard.SetFileDropList(fileDropList);
                        WinAPI.PasteClipboardToWindow(targetWindow);
                        isInsertingContent = false;
                    }));
                });
            }
        }
        else
        {
            WinAPI.ClearClipboard();
            WinAPI.SetClipboardText(template.Content, TextDataFormat.UnicodeText);

            Task.Delay(200).ContinueWith(t =>
            {
                currentForm.Invoke(new Action(() =>
                {
                    WinAPI.PasteClipboardToWindow(targetWindow);
                    isInsertingContent = false;
                }));
            });
        }
    }

    /// <summary>
    /// True if the template's node, or any ancestor, has the exact text "RemoteData"; false when
    /// the template has no node in the tree.
    /// </summary>
    private bool IsRemoteTemplate(Template template, TreeView treeView)
    {
        var node = FindNodeByTemplate(treeView.Nodes, template);
        if (node != null)
        {
            while (node != null)
            {
                if (node.Text == "RemoteData")
                {
                    return true;
                }
                node = node.Parent;
            }
        }
        return false;
    }

    private TreeNode FindNodeByTemplate(TreeNodeCollection nodes, Template template)
    {
        foreach (TreeNode node in nodes)
        {
            // Tag is typed object, so == compares references: only the same Template instance
            // matches, and the depth-first search returns the first hit.
            if (node.Tag == template)
            {
                return node;
            }

            var foundNode = FindNodeByTemplate(node.Nodes, template);
            if (foundNode != null)
            {
                return foundNode;
            }
        }

        return null;
    }
}
