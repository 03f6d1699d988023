using System;
using System.Linq;
using System.Windows.Forms;
namespace AllaZo
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// Reserves the message loop for the installer's short file
        /// replacement window. It relies on the same state used by print,
        /// range, settings and recovery concurrency.
        /// </summary>
        public string RequestInstallationExit()
        {
            if (InvokeRequired)
                throw new InvalidOperationException("Installation handoff requires the UI thread");
            // Repeated requests while the handoff is pending stay "ready".
            if (installationExitPending)
                return "ready";
            // Any running print, dialog or visible owned window makes the handoff refuse.
            if (IsDisposed || printing || automaticDraining || updating
                || rangePrinting || manualEntryOpen || setupOpen || recoveryPrinting
                || OwnedForms.Any(form => form.Visible))
                return "busy";

            lock (core.Gate)
            {
                // Ready jobs observed in the last 2 minutes and not yet sent keep the app "busy",
                // so they are not lost during the update.
                if (core.Queue.Snapshot().Any(row => row.Decision == "ready"
                    && row.State is "accepted" or "queued"
                    && row.Card.ObservedAt >= DateTimeOffset.UtcNow.AddMinutes(-2)))
                    return "busy";
                // The state changes are made under the core gate, so no job can be accepted
                // between the queue check and the quiesce.
                core.Quiesce("updating");
                installationExitPending = true;
                updating = true;
                core.AutomaticPrinting = false;
                Enabled = false;
            }
            return "ready";
        }

        public void CompleteInstallationExit()
        {
            if (InvokeRequired)
                throw new InvalidOperationException("Installation handoff requires the UI thread");
            if (!installationExitPending || IsDisposed)
                return;
            // Closing with exiting set ends the app instead of, for example, hiding it.
            StopSimulatorSession();
            exiting = true;
            updating = false;
            Close();
        }

        public void CancelInstallationExit()
        {
            if (InvokeRequired)
                throw new InvalidOperationException("Installation handoff requires the UI thread");
            if (!installationExitPending || IsDisposed)
                return;
            installationExitPending = false;
            updating = false;
            Enabled = true;
            // Undoes the quiesce from RequestInstallationExit.
            core.Resume();
            // An automatic print attempt may have hit the preemption window.
            // Its durable row must continue from this wake-up, even if no
            // unrelated visible-card set change follows.
            CaptureAutomaticJobs();
        }
    }
}
