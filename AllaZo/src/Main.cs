namespace AllaZo;

/// <summary>
/// Dispatches the switches that the program starts itself with: the print worker, the update
/// helper and its probe, the installer and the update self-test; anything else starts the window.
/// </summary>
internal static partial class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        switch (args.Length > 0 ? args[0] : "")
        {
            case "--print-worker" when args.Length == 2: return PrintWorker.Run(args[1]);
            case "--apply-update" when args.Length == 2: return Updates.Apply(args[1]);
            // A probe only proves that the new files start; with "fail" it leaves the token
            // unwritten, so the helper's rollback runs.
            case "--update-probe" when args.Length == 3 || args.Length == 4 && args[3] == "fail":
                if (args.Length == 3) Updates.WriteReady(args[1], args[2]);
                return 0;
            case "--update-smoke" when args.Length == 2: return UpdateSmoke.Run(args[1]);
            case "--install" when args.Length == 1: Application.EnableVisualStyles(); return Installer.RunInstall();
            case "--uninstall" when args.Length == 1:
                Application.EnableVisualStyles();
                try { return Installer.RunUninstall(); }
                catch (IOException ex) { var code = StartupLog.Write("install", ex); MessageBox.Show(ex.Message + "\nКод ошибки: " + code, "Удаление ЯчейкаПро"); return 1; }
            default: return StartWindow(args);
        }
    }
}
