/*
 * Caches the selected printer's health and keeps stale answers out. Two counters do this.
 * printerTargetGeneration changes when the printer target changes, and printerHealthGeneration
 * changes whenever the cached result is invalidated. CheckPrinter returns a cached result younger
 * than five seconds unless forced, shares one query task per printer name and waits at most two
 * seconds. It stores the answer only if no invalidation, task replacement or selection change
 * happened meanwhile.
 */
using System;
using System.Threading.Tasks;
namespace AllaZo
{
    public sealed partial class MainForm
    {
        void PrinterTargetChanged()
        {
            printerTargetGeneration++;
            InvalidatePrinterHealth();
        }
        void InvalidatePrinterHealth()
        {
            checkedPrinter = null;
            printerCheckedAt = default;
            printerHealthGeneration++;
            printerCheckTask = null;
            checkingPrinter = null;
        }
        /// <summary>
        /// Only an available result whose text starts with the Windows no-error phrase counts as
        /// reusable.
        /// </summary>
        static bool ReusablePrinterHealth(PrinterHealth value) => !value.Unavailable
            && value.Text.StartsWith("Windows не сообщает об ошибке", StringComparison.Ordinal);
        async Task<PrinterHealth> CheckPrinter(string name, bool force = false)
        {
            // With a test submit handler and no probe, a fixed result is returned without
            // querying.
            if (submit != null && printerProbe == null)
                return new(false, "Тестовый обработчик", 0u);
            if (!force && checkedPrinter == name && DateTimeOffset.UtcNow - printerCheckedAt < TimeSpan.FromSeconds(5))
                return printerHealth;
            // A running query for the same printer is reused. A new one starts when there is none,
            // the last one finished, or it was for another name.
            if (printerCheckTask == null || printerCheckTask.IsCompleted || checkingPrinter != name)
            {
                checkingPrinter = name;
                printerCheckTask = printerProbe?.Invoke(name)
                    ?? Task.Run(() => PrinterHealthQuery.Read(name));
            }
            Task<PrinterHealth> task = printerCheckTask;
            long generation = printerHealthGeneration;
            try
            {
                // A timeout throws here and ends in the catch, which reports an unknown state
                // instead of waiting longer.
                PrinterHealth health = await task.WaitAsync(TimeSpan.FromSeconds(2));
                // A bounded query can resume after the target changed.
                // Never publish that stale answer.
                if (!IsDisposed && generation == printerHealthGeneration && task == printerCheckTask
                    && printer.SelectedItem?.ToString() == name)
                {
                    printerHealth = health;
                    checkedPrinter = name;
                    printerCheckedAt = DateTimeOffset.UtcNow;
                    RefreshHeaderAppearance();
                }
                return health;
            }
            catch
            {
                // The cache is cleared only while it still belongs to this query.
                if (generation == printerHealthGeneration && task == printerCheckTask)
                    InvalidatePrinterHealth();
                return new(false, "Состояние принтера неизвестно", 0u);
            }
        }
        async void RefreshPrinterHealth()
        {
            if (printer.SelectedItem is not string name)
                return;
            await CheckPrinter(name);
            if (!IsDisposed)
                RefreshHeaderAppearance();
        }
        string PrinterCaption()
        {
            if (printer.SelectedItem is not string name)
                return "Принтер не выбран";
            // Until a check for this printer has been stored, the caption says it is being
            // checked.
            return checkedPrinter == name ? printerHealth.Text : "Проверяем принтер";
        }
        void RefreshLastCell()
        {
            lastCellTitle.Text = "Последняя переданная ячейка";
            lastCellNumber.Text = lastPrintedCard?.Cell ?? "—";
            // The notice time is shown in local HH:mm:ss, followed by its caption.
            observerReason.Text = core.LastObserverNotice is { } notice
                ? notice.ObservedAt.ToLocalTime().ToString("HH:mm:ss") + " · "
                  + notice.Caption
                : "Причина ожидания появится с расширением 0.4.19";
        }
    }
}
