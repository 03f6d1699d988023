/*
 * Keeps the automatic print queue in step with the jobs the core reports. When automatic printing
 * is requested and nothing pauses it, the queue is drained one card at a time.
 * CaptureAutomaticJobs records the current jobs, recomputes the pause note and the core's
 * AutomaticPrinting flag, refreshes the header and starts DrainAutomaticJobs if no drain or print
 * is running. The automaticDraining flag stops a second drain loop from starting while one is
 * active. The loop stops after any card that did not reach Submitted, and its finally block
 * recomputes the same state so the header matches where it ended.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace AllaZo
{
    public sealed partial class MainForm
    {
        void CaptureAutomaticJobs()
        {
            if (automaticQueue == null || IsDisposed)
                return;
            automaticQueue.SetEnabled(automaticRequested);
            try
            {
                // A failure to record the jobs blocks automatic printing with a safety reason and
                // returns before any flag or header is touched.
                automaticQueue.Observe(core.Jobs(), DateTimeOffset.UtcNow);
            }
            catch
            {
                BlockAutomaticSafety("Не удалось сохранить очередь автопечати.", "queue_error");
                return;
            }
            // An empty note means no pause reason, so AutomaticPrinting is true only when the user
            // asked for it and nothing pauses it.
            automaticNote = AutomaticPauseReason() ?? "";
            core.AutomaticPrinting = automaticRequested && automaticNote.Length == 0;
            PublishAutomaticState();
            UpdateAutomaticResumeControl();
            RefreshHeaderAppearance();
            // The discard starts the drain without awaiting it, so this method returns while the
            // drain runs on.
            if (!automaticDraining && core.AutomaticPrinting && !printing)
                _ = DrainAutomaticJobs();
        }
        async Task DrainAutomaticJobs()
        {
            if (automaticDraining || automaticQueue == null)
                return;
            automaticDraining = true;
            try
            {
                while (automaticRequested && AutomaticPauseReason() == null
                    && !printing && !IsDisposed)
                {
                    // The printer is read again on each pass, so a change of selection applies
                    // from the next card.
                    automaticPrinter = printer.SelectedItem?.ToString() ?? "";
                    var card = automaticQueue.Take(
                        DateTimeOffset.UtcNow, manual.Status)?.Card;
                    if (card == null)
                        break;
                    await SendOne(card, automaticPrinter, null);
                    // After a card that did not reach Submitted, the loop sends nothing more.
                    if (manual.Status(card) != "Submitted")
                        break;
                }
            }
            catch (LicensePrintDeniedException)
            {
            }
            catch
            {
                BlockAutomaticSafety("Печать остановлена. Проверьте принтер и очередь.", "needs_check");
            }
            finally
            {
                // Cleared and recomputed in finally, so a break, a license denial or any other
                // error all leave the flag reset and the header current.
                automaticDraining = false;
                automaticNote = AutomaticPauseReason() ?? "";
                core.AutomaticPrinting = automaticRequested && automaticNote.Length == 0;
                PublishAutomaticState();
                RefreshHeaderAppearance();
            }
        }
        string AutomaticCaption()
        {
            if (!automaticRequested) return "Автопечать выключена";
            string reason = AutomaticPauseReason();
            return reason == null
                ? "Автопечать включена"
                : "Автопечать включена · " + reason;
        }
    }
}
