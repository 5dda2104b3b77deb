/*
 * Tracks licensing and the trial period. A license key is Base64 text that wraps "data.signature",
 * where the signature is an RSA PKCS#1 SHA-256 signature over data, checked against an embedded
 * public key. A valid key is stored in license.dat, and each IsActivated call verifies it again.
 * The trial start date is kept AES-encrypted in three hidden files: the first one found is read,
 * and when none exist the current time is written to all three. The file also builds the
 * activation dialog, which refreshes the main form after success, and derives the corporate flag
 * from the signed data.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace EasyPaste
{
    public static class LicenseManager
    {
        /// <summary>
        /// Sits next to the executable. Its presence alone is not enough, because the content is
        /// verified on every read.
        /// </summary>
        private static readonly string licenseFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license.dat");
        /// <summary>
        /// Read in this order by GetTrialStartDate. All three are written together when none
        /// exists.
        /// </summary>
        private static readonly string[] trialFilePaths = new string[] 
        {
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data1.dat"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "data2.dat"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "data3.dat")
        };
        private static readonly int trialDays = 30;
        /// <summary>
        /// Holds only a modulus and exponent, which is the public half of an RSA key: it can verify
        /// signatures but not create them.
        /// </summary>
        private static readonly string publicKeyXml = "<RSAKeyValue><Modulus>o5okRb6HWUM9yzIDPhsXko3Wg8k2YXKaOp1qH707rub+GPzCYrYEqRf4Zbm04nsCIbcwnyqKhXgRNO/kuP1quxtXECsXMRtMkxBVWb+hfyP7xhm9snplDdgHqGs+JAhfAsL620ZQyQweRvafPrDizm9AH/vL8AwMrXLuEuW37Kpv9UALhiC/ErDa3fIKSTiyfmwveSBZzcOzfu+GtjJE32TElDkuC5BP2ayFc0hRwH6jUea8QoVdtJicvTCHiyLAIaRlQyE9V3GqEH6ZTqKMWRi39f3TaDa1YlR92zyTUiVi3v8Jot6nEIxyAi39w6vCYErmhjQsOdRPJUzEtmbYzQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// Encrypt and Decrypt turn this into the AES key by UTF-8 encoding it and padding or
        /// truncating it to the algorithm's key length.
        /// </summary>
        private static readonly string encryptionKey = "YourEncryptionKey";

        /// <summary>
        /// Returns false when the file is missing or cannot be read. ValidateLicenseKey catches its
        /// own errors and returns false for a malformed key.
        /// </summary>
        public static bool IsActivated()
        {
            if (!File.Exists(licenseFilePath))
            {
                return false;
            }

            try
            {
                return ValidateLicenseKey(File.ReadAllText(licenseFilePath));
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Also returns 0 when activated, so callers need IsActivated to tell "licensed" apart from
        /// "expired". The first call with no trial files starts the trial. TimeSpan.Days truncates:
        /// 9 days and 23 hours counts as 9, leaving 21; after 31 days, 30 - 31 = -1 is clamped to
        /// 0.
        /// </summary>
        public static int GetRemainingTrialDays()
        {
            if (IsActivated())
            {
                return 0;
            }
            DateTime trialStartDate = GetTrialStartDate();
            int daysUsed = (DateTime.Now - trialStartDate).Days;
            return Math.Max(0, trialDays - daysUsed);
        }

        /// <summary>
        /// A valid key overwrites license.dat. An invalid one throws InvalidOperationException
        /// carrying the localized message.
        /// </summary>
        public static void ActivateLicense(string licenseKey)
        {
            if (ValidateLicenseKey(licenseKey))
            {
                File.WriteAllText(licenseFilePath, licenseKey);
            }
            else
            {
                throw new InvalidOperationException(LanguageManager.GetString("invalidLicenseKey"));
            }
        }

        public static string GetLicenseKey()
        {
            if (IsActivated())
            {
                return File.ReadAllText(licenseFilePath);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The date is written and parsed in the current thread culture's format, because of
        /// now.ToString and DateTime.Parse. Errors from Decrypt or Parse are not caught here.
        /// </summary>
        private static DateTime GetTrialStartDate()
        {
            foreach (var path in trialFilePaths)
            {
                if (File.Exists(path))
                {
                    return DateTime.Parse(Decrypt(File.ReadAllText(path), encryptionKey));
                }
            }

            DateTime now = DateTime.Now;

            string encryptedDate = Encrypt(now.ToString(), encryptionKey);
            foreach (var path in trialFilePaths)
            {
                File.WriteAllText(path, encryptedDate);
                HideFile(path);
            }

            return now;
        }

        private static void HideFile(string path)
        {
            File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);
        }

        /// <summary>
        /// Decoding steps: outer Base64, then UTF-8 text, then a split on '.' that must give
        /// exactly two parts. Part 0 is the signed text and part 1 is the Base64 signature. A data
        /// part that contains '.' yields more than two parts and is rejected. Any exception, such
        /// as bad Base64 or a wrong signature length, gives false.
        /// </summary>
        private static bool ValidateLicenseKey(string licenseKey)
        {
            try
            {
                byte[] keyBytes = Convert.FromBase64String(licenseKey);
                string keyString = Encoding.UTF8.GetString(keyBytes);

                string[] parts = keyString.Split('.');
                if (parts.Length != 2)
                {
                    return false;
                }

                string data = parts[0];
                byte[] signatureBytes = Convert.FromBase64String(parts[1]);

                using (RSA rsa = RSA.Create())
                {
                    rsa.FromXmlString(publicKeyXml);

                    var dataBytes = Encoding.UTF8.GetBytes(data);
                    return rsa.VerifyData(dataBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Output is Base64 of the IV followed by the ciphertext, using Aes.Create's default CBC
        /// mode and PKCS7 padding. A fresh IV on each call means the same date encrypts to
        /// different text.
        /// </summary>
        private static string Encrypt(string text, string key)
        {
            using (Aes aesAlg = Aes.Create())
            {
                byte[] keyBytes = Encoding.UTF8.GetBytes(key);
                Array.Resize(ref keyBytes, aesAlg.Key.Length);
                aesAlg.Key = keyBytes;

                aesAlg.GenerateIV();
                byte[] iv = aesAlg.IV;

                using (ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV))
                {
                    byte[] plainBytes = Encoding.UTF8.GetBytes(text);
                    byte[] cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

                    byte[] returnBytes = new byte[iv.Length + cipherBytes.Length];
                    Buffer.BlockCopy(iv, 0, returnBytes, 0, iv.Length);
                    Buffer.BlockCopy(cipherBytes, 0, returnBytes, iv.Length, cipherBytes.Length);

                    return Convert.ToBase64String(returnBytes);
                }
            }
        }

        /// <summary>
        /// The first BlockSize/8 bytes (16 for AES) are taken as the IV, matching Encrypt's layout.
        /// Input shorter than that makes the cipher array size negative and throws.
        /// </summary>
        private static string Decrypt(string encryptedText, string key)
        {
            byte[] fullCipher = Convert.FromBase64String(encryptedText);

            using (Aes aesAlg = Aes.Create())
            {
                byte[] iv = new byte[aesAlg.BlockSize / 8];
                byte[] cipher = new byte[fullCipher.Length - iv.Length];

                Buffer.BlockCopy(fullCipher, 0, iv, 0, iv.Length);
                Buffer.BlockCopy(fullCipher, iv.Length, cipher, 0, cipher.Length);

                byte[] keyBytes = Encoding.UTF8.GetBytes(key);
                Array.Resize(ref keyBytes, aesAlg.Key.Length);
                aesAlg.Key = keyBytes;
                aesAlg.IV = iv;

                using (ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV))
                {
                    byte[] plainBytes = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);

                    return Encoding.UTF8.GetString(plainBytes);
                }
            }
        }
        /// <summary>
        /// Builds a modal dialog with three rows split 20/60/20 percent: the prompt, a text box for
        /// the key and the activate button.
        /// </summary>
        public static void ShowActivationForm()
        {
            Form activationForm = new Form();
            activationForm.FormBorderStyle = FormBorderStyle.FixedDialog;
            activationForm.MaximizeBox = false;
            activationForm.MinimizeBox = false;
            activationForm.Size = new Size(320, 200);

            TableLayoutPanel tableLayoutPanel = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3
            };
            tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 20f));
            tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 60f));
            tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 20f));
            Label label = new Label
            {
                Text = LanguageManager.GetString("activationText"),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            };
            tableLayoutPanel.Controls.Add(label, 0, 0);

            RichTextBox richTextBox = new RichTextBox()
            {
                Dock = DockStyle.Fill
            };
            tableLayoutPanel.Controls.Add(richTextBox, 0, 1);

            Button buttonActivate = new Button()
            {
                Text = LanguageManager.GetString("activationButton"),
                Dock = DockStyle.Fill
            };
            buttonActivate.Click += (sender, e) =>
            {
                string licenseKey = richTextBox.Text;

                try
                {
                    LicenseManager.ActivateLicense(licenseKey);
                    MessageBox.Show(LanguageManager.GetString("activateLicenseKey"), LanguageManager.GetString("activation"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    activationForm.Close();
                    // After success, the first open Form1 is refreshed so that license-dependent
                    // controls update.
                    var mainForm = Application.OpenForms.OfType<Form1>().FirstOrDefault();
                    if (mainForm != null)
                    {
                        mainForm.UpdateLicenseDependentUI();
                    }
                }
                catch (Exception ex)
                {
                    // The resource string holds the literal text {ex.Message}, which is filled by
                    // plain replacement, not string.Format.
                    MessageBox.Show(LanguageManager.GetString("activationError").Replace("{ex.Message}", ex.Message), LanguageManager.GetString("activation"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
            tableLayoutPanel.Controls.Add(buttonActivate, 0, 2);
            activationForm.Controls.Add(tableLayoutPanel);

            activationForm.Text = LanguageManager.GetString("activationFormText");
            activationForm.Icon = IconFromImage(Properties.Resources.Clipboard);
            activationForm.StartPosition = FormStartPosition.CenterParent;
            activationForm.ShowDialog();
        }
        /// <summary>
        /// Only the outer Base64 layer is decoded. The "CORP-" prefix must begin the signed data
        /// part, so it is covered by the signature check inside IsActivated.
        /// </summary>
        public static bool IsCorporateVersion()
        {
            if (IsActivated())
            {
                var licenseKey = GetLicenseKey();
                if (!string.IsNullOrEmpty(licenseKey))
                {
                    var decodedKeyBytes = Convert.FromBase64String(licenseKey);
                    var decodedKeyString = Encoding.UTF8.GetString(decodedKeyBytes);

                    return decodedKeyString.StartsWith("CORP-");
                }
            }
            return false;
        }
        private static Icon IconFromImage(Image img)
        {
            Bitmap b = new Bitmap(img);
            // GetHicon creates an unmanaged icon handle from the bitmap, and Icon.FromHandle wraps
            // it.
            return Icon.FromHandle(b.GetHicon());
        }
    }
}
