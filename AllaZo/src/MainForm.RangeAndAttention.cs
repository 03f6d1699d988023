/*
 * Provides the main form's range printing, the attention (recovery) dialog, the emergency stops
 * and the diagnostics export. ShowRangeDialog loads and reconciles the range journal, then hands
 * the chosen range to SendRangeOperation, which sends cards one at a time and saves each item's
 * state to the journal before and after every send. The form flags printing, updating,
 * rangePrinting, manualEntryOpen and recoveryPrinting act as a shared lock: each dialog and
 * operation refuses to start while another is active, and sets its own flag for its duration.
 * Unknown send results become "uncertain" and must be settled by the operator before anything is
 * resent. DiagnosticSnapshot gathers queue, manual print, range and attention state into one
 * object, which ExportDiagnostics writes as a support ZIP.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;

namespace AllaZo;
public sealed partial class MainForm : Form
{
    /// <summary>
    /// Sends the not-yet-done items of a range in order and returns how many were submitted by this
    /// call only; progress receives op.Submitted instead, which covers earlier resumed runs too.
    /// Throws before any flag changes if another operation is busy, printing is paused by the
    /// license, any item is still uncertain after reconciling, or the printer settings differ from
    /// those stored with the range.
    /// </summary>
    async Task<int> SendRangeOperation(RangeOperation op, Func<bool> stopped, Action<int> progress)
    {
        if (printing||updating||rangePrinting) throw new InvalidOperationException("Дождитесь завершения текущей операции.");
        if(LicensePauseReason() is {} pause) throw new InvalidOperationException(pause);
        ReconcileRange(op);
        // Unknown numbers require deliberate operator proof before a repeated
        // range can ever be considered successful.
        if(op.Items.Any(x=>x.State is "uncertain")) throw new InvalidOperationException("Сначала сверьте неизвестные номера с бумагой и очередью Windows.");
        // Settings are compared through their JSON text, so any differing serialized property,
        // such as a changed size or offset, blocks the resume.
        var current = EffectiveRangeSettings(op.Printer);
        if(JsonSerializer.Serialize(current,StateStore.Json)!=JsonSerializer.Serialize(op.Settings,StateStore.Json))throw new InvalidOperationException("Параметры принтера изменились. Верните сохранённый размер и смещения перед продолжением диапазона.");
        // The earlier manualEntryOpen value is restored in the outer finally, so a call from an
        // already open dialog keeps that dialog's flag set.
        bool priorManual = manualEntryOpen;
        rangePrinting=true; manualEntryOpen=true;
        int sent=0;
        try
        {
            UpdatePrintButton();
            // The journal is saved before the first send, so a crash leaves the operation marked
            // running instead of in its old state.
            op.State="running"; RangeJournal().Save(op);
            foreach(var item in op.Items)
            {
                // Items finished in an earlier run are skipped, which is what lets a paused range
                // be resumed without repeating numbers.
                if(item.State is "submitted" or "skipped") continue;
                if(stopped()||IsDisposed)break;
                // Stop, disposal and license pause are checked only between items, so the current
                // item always finishes its send before the loop exits.
                if(LicensePauseReason() is not null)break;
                var row=item.Card;
                // Writing "submitting" to disk before the send means an app close during the send
                // leaves a trace that later reconciliation can see.
                item.State="submitting"; RangeJournal().Save(op);
                try
                {
                    // A "duplicate" result is also accepted, so a card already known to the core
                    // can still be sent again as part of the range.
                    if(core.Accept(row,false) is not ("accepted"or"duplicate")) throw new InvalidOperationException("Не удалось сохранить ручную этикетку.");
                    await SendOne(row,op.Printer,null);
                }
                finally
                {
                    // Runs even when Accept or SendOne throws, so the journal always ends up with
                    // the item's state as reported by manual.Status and never stays at
                    // "submitting".
                    item.State = RangeItemState(manual.Status(row));
                    RangeJournal().Save(op);
                }
                // Recomputes the state after a normal return: Submitted becomes submitted, no
                // status returns the item to planned, and any other status becomes uncertain and
                // must later be resolved by hand.
                item.State = manual.Status(row)=="Submitted"?"submitted":manual.Status(row)==null?"planned":"uncertain";
                RangeJournal().Save(op);
                // The first item that is not confirmed ends the run, so later numbers are never
                // sent past an unknown or failed one.
                if(item.State!="submitted")break;
                sent++; progress(op.Submitted);
                // Yields to the UI thread between items so the dialog stays responsive during long
                // ranges.
                await Task.Yield();
            }
            return sent;
        }
        finally
        {
            // The operation is complete only when every item is submitted or skipped; any stop,
            // break or exception leaves it paused. The inner finally resets the flags even if
            // saving or compacting the journal throws.
            try{op.State=op.Items.All(x=>x.State is "submitted" or "skipped")?"complete":"paused";RangeJournal().Save(op);RangeJournal().Compact();}
            finally{rangePrinting=false;manualEntryOpen=priorManual; if(!IsDisposed){RefreshJobs();UpdatePrintButton();}}
        }
    }
    /// <summary>
    /// Lets the operator settle the uncertain numbers, either as already on paper (skipped) or
    /// cleared for a new send (planned, with a new card). With no uncertain items it returns true at
    /// once.
    /// </summary>
    bool ResolveRangeUnknown(RangeOperation op)
    {
        // Takes a snapshot of the uncertain items; the combo box below lists their cells in the
        // same order, so the selected index picks the matching item. Selecting index 0 is only
        // safe because an empty list has already returned true.
        var items=op.Items.Where(x=>x.State=="uncertain").ToArray(); if(items.Length==0)return true;
        using var d=new Form{Text="Сверка неизвестного результата",ClientSize=new Size(590,300),StartPosition=FormStartPosition.CenterParent,Font=Font,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false};
        var warning=new Label{Dock=DockStyle.Top,Height=100,Padding=new Padding(16),Text="Сверьте бумагу и очередь Windows для каждого номера.\nНеизвестный результат нельзя повторять автоматически."};
        var list=new ComboBox{Dock=DockStyle.Top,DropDownStyle=ComboBoxStyle.DropDownList};
        foreach(var i in items)list.Items.Add(i.Card.Cell);list.SelectedIndex=0;
        var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=100,Padding=new Padding(12)};
        var exists=new Button{Text="Уже есть — пропустить",AutoSize=true};var retry=new Button{Text="После сверки разрешить повтор",AutoSize=true};var close=new Button{Text="Закрыть",AutoSize=true};
        buttons.Controls.AddRange(new Control[]{exists,retry,close});d.Controls.Add(list);d.Controls.Add(warning);d.Controls.Add(buttons);
        var resolve=new RangeResolveDialog{list=list,items=items,dialog=d,op=op,form=this};
        exists.Click+=resolve.Exists_Click;
        retry.Click+=resolve.Retry_Click;
        // The dialog closes with OK once no item is uncertain; closing earlier leaves it at Cancel,
        // so this returns false and the caller stops. The operator has to start the range again,
        // which then runs the uncertainty check once more.
        close.Click+=resolve.Close_Click;return d.ShowDialog(this)==DialogResult.OK;
    }
    /// <summary>
    /// Range printing dialog: either starts a new range or resumes an unfinished journal entry, and
    /// can also close the remaining numbers without printing.
    /// </summary>
    void ShowRangeDialog()
    {
        // Returns silently when another operation or dialog is active or when no printer name is
        // selected.
        if(printing||updating||rangePrinting||manualEntryOpen||printer.SelectedItem is not string name)return;
        manualEntryOpen=true;UpdatePrintButton();
        try
        {
            var settings=EffectiveRangeSettings(name);
            // Opening the range dialog must first make old, uncertain numbers
            // impossible to repeat blindly after an unsafe app close.
            var allOperations=RangeJournal().Load();
            // Every unfinished operation is reconciled before the dialog is built, so the resume
            // entries show states that already account for an earlier unsafe close.
            var unfinished=allOperations.Where(x=>x.State!="complete").ToArray();
            foreach(var old in unfinished)ReconcileRange(old);
            var range=new RangeDialog{owner=new RangePrinter{name=name,form=this},allOperations=allOperations,unfinished=unfinished,settings=settings};
            using var d=new Form{Text="Печать диапазона ячеек",ClientSize=new Size(540,500),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,ShowInTaskbar=false,Font=Font,BackColor=Canvas};
            var header=Heading("Нумерация ячеек склада",17); header.SetBounds(24,20,492,34);
            var startCaption=new Label{Text="Начальный номер",Location=new Point(24,70),Size=new Size(230,24)};
            var countCaption=new Label{Text="Количество этикеток",Location=new Point(282,70),Size=new Size(234,24)};
            var start=new NumericUpDown{Minimum=1,Maximum=999999,Value=1,Location=new Point(24,100),Width=230,Font=new Font("Segoe UI",16)};
            // The default count is 220 labels; the count is limited to 1–1000 and the start number
            // to 1–999999.
            var count=new NumericUpDown{Minimum=1,Maximum=1000,Value=220,Location=new Point(282,100),Width=234,Font=start.Font};
            var summary=new Label{Location=new Point(24,154),Size=new Size(492,54),Font=new Font("Segoe UI",13,FontStyle.Bold),ForeColor=Ink};
            var info=new Label{Text=$"{name}\n{settings.Width} × {settings.Height} мм · только номер и сайт, без QR\nОстановка отменяет следующие задания. Уже переданные могут выйти из принтера.",Location=new Point(24,212),Size=new Size(492,76),ForeColor=Muted};
            var state=new Label{Location=new Point(24,292),Size=new Size(492,46),ForeColor=Ink};
            var recovery=new ComboBox{Location=new Point(24,348),Width=492,DropDownStyle=ComboBoxStyle.DropDownList,AccessibleName="Новый или незавершённый диапазон"};
            // Index 0 is always a new range and index i+1 is unfinished[i]. The end number is
            // Start+Count-1, so Start 101 with Count 220 shows as 101–320.
            recovery.Items.Add("Новый диапазон"); foreach(var o in unfinished) recovery.Items.Add($"Продолжить {o.Start}–{o.Start+o.Count-1}: {o.Submitted}/{o.Count} · {o.Printer}");
            recovery.SelectedIndex=0;
            var abandon=new Button{Text="Завершить выбранный остаток без печати",Location=new Point(24,388),Size=new Size(492,32),Enabled=false};
            StyleButton(abandon,false);
            var go=new Button{Text="Напечатать диапазон",Location=new Point(24,430),Size=new Size(302,44)};var close=new Button{Text="Закрыть",Location=new Point(342,430),Size=new Size(174,44)};
            StyleButton(go,true);StyleButton(close,false);
            range.dialog=d;range.start=start;range.count=count;range.summary=summary;range.info=info;range.state=state;range.recovery=recovery;range.abandon=abandon;range.go=go;range.close=close;start.ValueChanged+=range.Start_ValueChanged;count.ValueChanged+=range.Count_ValueChanged;
            // This depends on the index mapping described above. When resuming, start and count
            // are fixed to the stored values and the inputs are disabled, so an existing operation
            // cannot be renumbered.
            recovery.SelectedIndexChanged+=range.Recovery_SelectedIndexChanged;
            // Preselects the operation the ledger marks as active; FindIndex returns -1 when there
            // is none or rangeLedger is null, and the selection then stays on "new range".
            range.UpdateSummary();int recoveryIndex=Array.FindIndex(unfinished,x=>x.Id==rangeLedger?.ActiveId);
            if(recoveryIndex>=0)recovery.SelectedIndex=recoveryIndex+1;
            abandon.Click+=range.Abandon_Click;
            go.Click+=range.SendRange;
            // The stop flag is read by the loop only between jobs, so the job in progress
            // finishes first.
            close.Click+=range.Close_Click;
            // Closing attempts go through the range handler, which can cancel closing while a
            // range is sending.
            d.FormClosing+=range.Dialog_FormClosing;
            d.Controls.AddRange(new Control[]{header,startCaption,countCaption,start,count,summary,info,state,recovery,abandon,go,close});d.CancelButton=close;d.ShowDialog(this);
        }
        catch (Exception)
        {
            // Any exception while building or running the dialog, including a journal read
            // failure, ends up here, and the journal files are left as they are.
            ReportPrintError("Не удалось прочитать или сохранить журнал диапазонов. Файлы сохранены. Не удаляйте их; сохраните диагностику для разбора. Обычная печать доступна отдельно.");
        }
        finally{manualEntryOpen=false;UpdatePrintButton();CaptureAutomaticJobs();}
    }
    /// <summary>
    /// The attention store is created on first use and then reused for the lifetime of the form.
    /// </summary>
    AttentionResolutionStore AttentionStore()=>attentionStore??=new(core.DataRoot);
    /// <summary>
    /// Collects attention rows from the current queue snapshot, using manual status, newer-position
    /// checks and stored operator decisions as lookups. Exceptions are not caught here; callers
    /// handle them.
    /// </summary>
    AttentionItem[] AttentionRows()=>AttentionPolicy.Collect(core.Queue.Snapshot(),manual.Status,core.NewerKnownPositionReason,AttentionStore().Find);
    public void StopAfterUnexpectedError()
    {
        // Order matters: the core is quiesced and automatic printing is turned off before the
        // worker stops, so no new automatic job is queued while it winds down.
        emergencyStopped=true;
        core.Quiesce("safety_paused");
        core.AutomaticPrinting=false;
        PrintWorker.Stop();
    }

    void StopAfterStorageFailure()
    {
        // Calls Quiesce a second time with a storage-specific reason after the general safety
        // stop.
        StopAfterUnexpectedError(); core.Quiesce("storage_error");
        // Errors from PauseAutomatic are swallowed so that handling a storage failure cannot raise
        // a second failure.
        try { PauseAutomatic("Не удалось сохранить журнал печати. Проверьте диск и перезапустите программу."); }
        catch { }
    }
    /// <summary>
    /// Returns a non-null outcome when a card must not be repeated automatically, and null only
    /// when nothing known blocks it. Checks run in order: a newer position wins, then the queue
    /// state, then the operator decision store.
    /// </summary>
    string? KnownQueueOutcome(VirtualCard card)
    {
        if(core.NewerKnownPositionReason(card)!=null)return "superseded";
        var queue=core.Queue.State(card);
        if(queue is "submitting" or "submitted" or "uncertain" or "dismissed")return queue;
        // Synthetic cards skip the operator decision lookup and return null at this point.
        if(card.Synthetic)return null;
        try { return AttentionStore().Find(card)!=null?"operator_resolved":null; }
        catch { attentionError="Не удалось прочитать решения по пропускам. Подготовьте диагностику; повтор заблокирован."; return "attention_journal_unreadable"; }
    }
    string? AttentionDecisionCaption(VirtualCard card)
    {
        // Only the two known operator outcomes get a caption; any other outcome, a missing
        // decision or a read error yields null.
        try { return AttentionStore().Find(card)?.Outcome switch{"paper_exists"=>"Оператор подтвердил: этикетка уже есть","not_needed"=>"Оператор решил: этикетка не нужна",_=>null}; }
        catch { return null; }
    }
    void UpdateRecoveryControls()
    {
        if(IsDisposed)return;try
        {
            // The attention count is recomputed only when the queue revision has changed since the
            // last successful count.
            if(recoveryRevision!=core.Queue.Revision)
            {
                recoveryCount=AttentionRows().Length;recoveryRevision=core.Queue.Revision;attentionError=null;
            }
        }
        catch { attentionError="Не удалось прочитать решения по пропускам. Данные сохранены; подготовьте диагностику.";recoveryCount=0; }
        // The button is enabled only when no printing, update, range, manual entry or recovery
        // print is in progress.
        recoveryButton.Text=attentionError==null?"Требуют внимания · "+recoveryCount:"Проверить пропуски";recoveryButton.AccessibleName=recoveryButton.Text;recoveryButton.Enabled=!printing&&!updating&&!rangePrinting&&!manualEntryOpen&&!recoveryPrinting;
    }
    void ShowRecoveryDialog()
    {
        if(printing||updating||rangePrinting||manualEntryOpen||recoveryPrinting)return;
        // Rows are read before manualEntryOpen is set, so the early returns here need no cleanup.
        AttentionItem[] rows; try{rows=AttentionRows();}catch{MessageBox.Show(this,"Журнал решений недоступен. Файлы сохранены. Подготовьте диагностику; автоматических повторов не будет.","Требуют внимания");return;}
        if(rows.Length==0){MessageBox.Show(this,"Нет сохранённых заданий, требующих внимания. Повторы и задания, ожидающие обычной отправки, сюда не входят. Не замеченное расширением событие в этом списке появиться не может.","Требуют внимания");return;}
        manualEntryOpen=true;UpdatePrintButton();
        try
        {
            using var dialog=new Form{Text="Этикетки, требующие внимания",ClientSize=new Size(980,590),MinimumSize=new Size(860,520),StartPosition=FormStartPosition.CenterParent,ShowInTaskbar=false,Font=Font,BackColor=Canvas,Padding=new Padding(16)};
            // Four rows: a fixed note, the list filling the remaining height, a fixed explanation
            // and a fixed button area.
            var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4};root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,76));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,92));root.RowStyles.Add(new RowStyle(SizeType.Absolute,106));dialog.Controls.Add(root);
            var note=new Label{Dock=DockStyle.Fill,Text="Здесь только сохранённые пропуски и неизвестные результаты. Выберите одну строку. При неизвестном результате сначала проверьте бумагу и очередь Windows — программа не отправит её повторно.",ForeColor=Ink,Padding=new Padding(0,4,0,8)};root.Controls.Add(note,0,0);
            var list=new ListView{Dock=DockStyle.Fill,View=View.Details,FullRowSelect=true,MultiSelect=false,HideSelection=false,AccessibleName="Этикетки, требующие внимания"};list.Columns.Add("Время",128);list.Columns.Add("ПВЗ",155);list.Columns.Add("Ячейка",86);list.Columns.Add("Что произошло",530);root.Controls.Add(list,0,1);
            var explanation=new Label{Dock=DockStyle.Fill,Padding=new Padding(0,10,0,0),ForeColor=Muted};root.Controls.Add(explanation,0,2);
            var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=true,FlowDirection=FlowDirection.LeftToRight};root.Controls.Add(actions,0,3);
            var send=new Button{Text="Проверить и напечатать",Width=242,Height=42};
            var exists=new Button{Text="Этикетка уже есть",Width=210,Height=42};
            var dismiss=new Button{Text="Не нужна",Width=145,Height=42};
            var close=new Button{Text="Закрыть",Width=120,Height=42};
            foreach(var button in new[]{send,exists,dismiss,close}){StyleButton(button,button==send);button.Margin=new Padding(0,4,10,4);actions.Controls.Add(button);}
            var attention=new AttentionDialog{list=list,send=send,exists=exists,dismiss=dismiss,explanation=explanation,note=note,dialog=dialog,close=close,form=this};
            exists.Click+=attention.Exists_Click;
            dismiss.Click+=attention.Dismiss_Click;
            // manualEntryOpen stays set while the dialog is open, so automatic printing does not
            // start while the operator is deciding.
            list.SelectedIndexChanged+=attention.List_SelectedIndexChanged;
            send.Click+=attention.Send_Click;
            close.Click+=attention.Close_Click;
            dialog.FormClosing+=attention.Dialog_FormClosing;
            // Reload fills the list before the dialog is shown.
            attention.Reload();dialog.ShowDialog(this);
        }
        finally{manualEntryOpen=false;recoveryRevision=-1;UpdatePrintButton();CaptureAutomaticJobs();}
    }
    object AttentionDiagnostic(){try{return AttentionStore().Diagnostic();}catch{return new{error="attention_journal_unreadable"};}}
    /// <summary>
    /// Yields null when no range ledger exists and an error object when loading fails; printer
    /// names are passed through SafePrinter.
    /// </summary>
    object RangeDiagnostic(){try{return rangeLedger?.Load().Select(r=>new{id=r.Id,start=r.Start,count=r.Count,printer=DiagnosticCatalog.SafePrinter(r.Printer),state=r.State,submitted=r.Submitted,items=r.Items.Select(i=>new{cell=i.Card.Cell,id=i.Card.Id,state=i.State})}).ToArray();}catch{return new{error="range_journal_unreadable"};}}
    /// <summary>
    /// Keeps only values from 0 up to double.MaxValue: -1 and NaN give null because the comparisons
    /// fail, positive infinity exceeds MaxValue, and 12.5 passes unchanged.
    /// </summary>
    static double? SafeTiming(double? value)=>value is >= 0 and <= double.MaxValue ? value : null;
    DiagnosticDescription CardDiagnostic(VirtualCard card,string? decision=null)
    {
        try
        {
            var operatorOutcome=AttentionStore().Find(card)?.Outcome;
            // A stored operator decision takes priority over the queue classification; every
            // outcome other than paper_exists is reported as not needed.
            if(operatorOutcome!=null)return DiagnosticCatalog.For(operatorOutcome=="paper_exists"?"operator_paper_exists":"operator_not_needed");
        }catch{}
        return DiagnosticCatalog.For(DiagnosticCatalog.Classify(core.Queue.State(card),manual.Status(card),decision,core.Queue.Reason(card)));
    }
    /// <summary>
    /// For each recent job, the status uses the manual print status when there is one and otherwise
    /// the queue state. The print method is limited to windows or tspl, with anything else reported
    /// as unknown. The license state is unknown when no license object exists.
    /// </summary>
    public object DiagnosticSnapshot()=>new{app_version=BuildVersion.Text,service=core.LocalStatus(true).Code,window=core.RepeatWindowSeconds,repeat_policy_warning=core.RepeatPolicyWarning,timings=manual.TimingSnapshot(),license=new{state=license==null?"unknown":license.CanPrint?"ready":"license_required",can_print=license?.CanPrint??false},exported_at=DateTimeOffset.UtcNow,os=Environment.OSVersion.VersionString,printer=DiagnosticCatalog.SafePrinter(printer.SelectedItem?.ToString()),transport=currentTransport,automatic_printing=core.AutomaticPrinting,automatic_requested=core.AutomaticRequested,maintenance=core.Maintenance,journal=core.Journal.Status,recent=core.Jobs().Select(r=>new{id=r.Card.Id,cell=r.Card.Cell,at=r.Received,decision=r.Decision,kind=r.Card.CodeKind,synthetic=r.Card.Synthetic,status=manual.Status(r.Card)??core.Queue.State(r.Card),normalized=CardDiagnostic(r.Card,r.Decision),manual_used=manual.Fallback(r.Card)!=null,label=r.Card.LabelSettings}),range=RangeDiagnostic(),attention=AttentionDiagnostic(),queue=core.Queue.Snapshot().Select(r=>new{id=r.Card.Id,cell=r.Card.Cell,state=r.State,normalized=CardDiagnostic(r.Card,r.Decision),at=r.Updated}),manual_print=manual.Snapshot().Select(p=>new{id=p.Key,state=p.Value.State,printer=DiagnosticCatalog.SafePrinter(p.Value.Printer),at=p.Value.At,method=p.Value.Method is "windows" or "tspl" ? p.Value.Method : "unknown",render_ms=SafeTiming(p.Value.RenderMs),driver_ms=SafeTiming(p.Value.DriverMs),total_ms=SafeTiming(p.Value.TotalMs),preflight_ms=SafeTiming(p.Value.PreflightMs),fallback_used=p.Value.FallbackReason!=null})};
    void ExportDiagnostics()
    {
        using SaveFileDialog d=new(){Filter="Диагностика ZIP|*.zip",FileName="garmevex-diagnostics-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".zip"}; if(d.ShowDialog()!=DialogResult.OK)return;
        // FileMode.Create overwrites an existing file, and FileShare.None keeps other processes
        // from opening it while the archive is being written.
        try { using var output=new FileStream(d.FileName,FileMode.Create,FileAccess.Write,FileShare.None);
            SupportArchive.Write(output,DiagnosticSnapshot(),core.Journal,Path.Combine(core.DataRoot,"logs"));
            MessageBox.Show("Единый ZIP поддержки сохранён: состояния, причины, журнал связи и безопасные ошибки. Ключи и штрихкоды не включены."); }
        catch { MessageBox.Show("Не удалось сохранить диагностику. Выберите новый файл и проверьте доступ к папке."); }
    }
}
