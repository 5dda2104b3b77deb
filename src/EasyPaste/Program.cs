/*
 * Entry point with two modes. With fewer than two arguments it checks the license and runs the
 * main form. With two or more it waits, swaps EasyPaste.exe in the folder given by the first
 * argument for EasyPaste.exe.tmp, keeps the old file at the second argument's path, and restarts
 * the program.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace EasyPaste
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // A remaining trial shows the day count and continues; an expired trial opens the
                // activation form and exits unless activation succeeded there.
                if (!LicenseManager.IsActivated())
                {
                    int remainingDays = LicenseManager.GetRemainingTrialDays();
                    if (remainingDays > 0)
                    {
                        MessageBox.Show($"Осталось {remainingDays} дней пробного периода.", "Пробный период", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        LicenseManager.ShowActivationForm();
                        if (!LicenseManager.IsActivated())
                        {
                            MessageBox.Show("Пробный период истек. Пожалуйста, активируйте продукт.", "Активация", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                    }
                }
                Application.Run(new Form1());
            }
            else
            {
                // Waits five seconds before touching the files; a still-running EasyPaste.exe
                // would make the moves fail.
                Thread.Sleep(5000);
                ReplaceOldVersion(args[0], args[1]);
            }
        }

        private static void ReplaceOldVersion(string targetDir, string backupPath)
        {
            try
            {
                // backupPath is cleared first because File.Move fails when the destination exists.
                string exePath = Path.Combine(targetDir, "EasyPaste.exe");
                string updatedExePath = exePath + ".tmp";

                if (File.Exists(backupPath))
                {
                    File.Delete(backupPath);
                }

                File.Move(exePath, backupPath);
                File.Move(updatedExePath, exePath);

                Process.Start(exePath);
            }
            catch (Exception ex)
            {
                // Any failure is shown and the method still exits; a failure after the first move
                // leaves the executable at backupPath.
                MessageBox.Show($"Ошибка при замене старой версии: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            Application.Exit();
        }
    }
}
