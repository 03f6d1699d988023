/*
 * Opens, from the main form, either the extension folder installed beside the program or Chrome's
 * extensions page, and shows Russian-language guidance in message boxes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
namespace AllaZo
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// Resolved under the application's base directory, so it follows wherever the program runs
        /// from.
        /// </summary>
        public static string InstalledExtensionFolder =>
            Path.Combine(AppContext.BaseDirectory, "ChromeExtension");
        void OpenInstalledExtensionFolder()
        {
            string folder = InstalledExtensionFolder;
            // The manifest file is the test for an installed folder. Without it, the user is told
            // to run the installer and nothing is launched.
            if (!File.Exists(Path.Combine(folder, "manifest.json")))
            {
                MessageBox.Show(this,
                    "Папка расширения ещё не установлена. Запустите установщик ЯчейкаПро 0.9.7 или новее.",
                    "Расширение Хром");
                return;
            }
            try
            {
                // UseShellExecute lets the shell open the folder. On any failure the path is shown
                // so it can be opened by hand.
                Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            }
            catch
            {
                MessageBox.Show(this, "Не удалось открыть папку. Её путь:\n" + folder,
                    "Расширение Хром");
            }
        }
        void OpenChromeExtensionUpdates()
        {
            try
            {
                Process.Start(new ProcessStartInfo("chrome.exe", "chrome://extensions")
                {
                    UseShellExecute = true
                });
                MessageBox.Show(this,
                    "В Chrome включите «Режим разработчика» и нажмите «Обновить». Затем проверьте версию ЯчейкаПро и обновите вкладку Ozon.",
                    "Обновление расширения Chrome");
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Process.Start raises Win32Exception when chrome.exe cannot be started, so the
                // user is told to paste the address. Other exception types are not caught here.
                MessageBox.Show(this,
                    "Откройте Chrome и вставьте в адресную строку: chrome://extensions\n\n" +
                    "В Chrome включите «Режим разработчика» и нажмите «Обновить». Затем проверьте версию ЯчейкаПро и обновите вкладку Ozon.",
                    "Обновление расширения Chrome");
            }
        }
    }
}
