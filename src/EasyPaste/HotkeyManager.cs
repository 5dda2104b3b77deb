/*
 * Assigns digit hotkeys to templates and keeps three things in step: the template's Hotkey
 * property, the shared key-to-template dictionary, and registration with GlobalHotkeyManager. The
 * index maps match a picker with ten positions: 0 means no hotkey, and 1 to 9 map to D0 and D2–D9.
 * D1 is skipped because Ctrl+1 opens the quick-access form.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace EasyPaste
{
    public class HotkeyManager
    {
        private readonly Dictionary<Keys, Template> hotkeys;
        private GlobalHotkeyManager globalHotkeyManager;

        public HotkeyManager(Dictionary<Keys, Template> hotkeys, GlobalHotkeyManager globalHotkeyManager)
        {
            this.hotkeys = hotkeys;
            this.globalHotkeyManager = globalHotkeyManager;
        }

        /// <summary>
        /// Example: index 3 maps to D3. If another template already holds D3, a message names that
        /// template and nothing changes. Otherwise, the template's old key is dropped from the
        /// dictionary, D3 is recorded, and it is registered if needed.
        /// </summary>
        public void SaveHotkey(Template template, int selectedIndex)
        {
            Keys newHotkey = GetHotkeyFromIndex(selectedIndex);

            if (newHotkey != template.Hotkey)
            {
                // Keys.None is exempt, so any number of templates can have no hotkey.
                if (newHotkey != Keys.None && hotkeys.ContainsKey(newHotkey))
                {
                    MessageBox.Show(string.Format(LanguageManager.GetString("HotkeyAlreadyAssigned"), hotkeys[newHotkey].Name));
                    return;
                }

                if (template.Hotkey != Keys.None)
                {
                    hotkeys.Remove(template.Hotkey);
                }

                template.Hotkey = newHotkey;

                if (newHotkey != Keys.None)
                {
                    hotkeys[newHotkey] = template;

                    // Registers only keys that are not already registered.
                    if (!globalHotkeyManager.IsHotkeyRegistered(newHotkey))
                    {
                        try
                        {
                            globalHotkeyManager.RegisterHotkey(newHotkey);
                        }
                        catch (InvalidOperationException ex)
                        {
                            MessageBox.Show(string.Format(LanguageManager.GetString("RegisterHotkeyFailedWithError"), newHotkey, ex.Message));
                            // On failure, the template is left with no hotkey at all, because its
                            // previous key was already removed from the dictionary above.
                            template.Hotkey = Keys.None;
                            hotkeys.Remove(newHotkey);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The inverse of GetHotkeyFromIndex; any key outside the map, including D1, gives 0.
        /// </summary>
        public int GetHotkeyIndex(Keys key)
        {
            switch (key)
            {
                case Keys.None: return 0;
                case Keys.D0: return 1;
                case Keys.D2: return 2;
                case Keys.D3: return 3;
                case Keys.D4: return 4;
                case Keys.D5: return 5;
                case Keys.D6: return 6;
                case Keys.D7: return 7;
                case Keys.D8: return 8;
                case Keys.D9: return 9;
                default: return 0;
            }
        }

        /// <summary>
        /// Indexes outside 0–9 give Keys.None, the same as index 0.
        /// </summary>
        public Keys GetHotkeyFromIndex(int index)
        {
            switch (index)
            {
                case 0: return Keys.None;
                case 1: return Keys.D0;
                case 2: return Keys.D2;
                case 3: return Keys.D3;
                case 4: return Keys.D4;
                case 5: return Keys.D5;
                case 6: return Keys.D6;
                case 7: return Keys.D7;
                case 8: return Keys.D8;
                case 9: return Keys.D9;
                default: return Keys.None;
            }
        }
    }
}
