/*
 * Turns key presses into actions using a template-by-key dictionary shared with its creator.
 * HandleKeyPress reacts only to Ctrl combinations: Ctrl+1 opens the quick-access form, and other
 * digits insert their assigned template. HotkeyManager_HotkeyPressed looks up the key directly,
 * without checking modifiers.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace EasyPaste
{
    public class HotkeyHandler
    {
        private readonly Dictionary<Keys, Template> hotkeys;
        private readonly Action openForm2Action;
        private readonly Action<Template> insertTemplateContentAction;

        public HotkeyHandler(Dictionary<Keys, Template> hotkeys, Action openForm2Action, Action<Template> insertTemplateContentAction)
        {
            this.hotkeys = hotkeys;
            this.openForm2Action = openForm2Action;
            this.insertTemplateContentAction = insertTemplateContentAction;
        }

        public void HandleKeyPress(object sender, Keys key)
        {
            // Requires exactly Control, so a combination such as Ctrl+Shift+digit is ignored.
            if (Control.ModifierKeys == Keys.Control)
            {
                // Checked before the dictionary, so Ctrl+1 always opens the form even if D1 were
                // present as a key.
                if (key == Keys.D1) // Ctrl + 1
                {
                    openForm2Action?.Invoke();
                }
                else if (hotkeys.TryGetValue(key, out Template template))
                {
                    insertTemplateContentAction?.Invoke(template);
                }
            }
        }

        /// <summary>
        /// Does not check modifiers; any key found in the dictionary inserts its template.
        /// </summary>
        public void HotkeyManager_HotkeyPressed(object sender, Keys key)
        {
            if (hotkeys.TryGetValue(key, out Template template))
            {
                insertTemplateContentAction?.Invoke(template);
            }
        }
    }
}
