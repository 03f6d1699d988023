/*
 * Builds and drives a three-step setup wizard: access, extension, and then printer, label size and
 * a trial print. ShowStep rebuilds the dialog body from scratch from form.setupState.Step, and the
 * Back, Next and Save handlers change or persist that state before rebuilding. On the third step a
 * LabelEditor owns the printer, size and QR controls; any edit marks the wizard dirty and redraws
 * the preview, and saving writes the settings for the selected printer and resets the trial. The
 * range classes keep the state of the range printing dialogs, including resolving uncertain
 * labels, recovering unfinished operations and stopping a run.
 */
using System;using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
namespace AllaZo;
public sealed partial class MainForm:Form{
 sealed partial class SetupWizard{
  internal void ShowStep(){
// The image is disposed here because the PictureBox holding it is removed and disposed below.
if(preview!=null){preview.Image?.Dispose();preview=null;}
// Clears references to the previous step's controls; only the third step (Step 2) sets these
// again, so on other steps they stay null.
paper=null;trial=null;enable=null;live=null;persistDraft=null;
// Iterates over a copy because removing from body.Controls while enumerating it would change the
// collection; each removed control is also disposed.
foreach(Control c in body.Controls.Cast<Control>().ToArray()){body.Controls.Remove(c);c.Dispose();}
 // Step is zero-based, so Step 1 shows "Шаг 2 из 3" with the second caption; a Step outside 0–2
 // would index past the caption array and throw.
 steps.Text=$"Шаг {form.setupState.Step+1} из 3 · "+new[]{"Доступ","Расширение","Принтер и проба"}[form.setupState.Step];
 // This button gets an empty action, and the async ConnectAccountClicked is subscribed to Click
 // directly.
 if(form.setupState.Step==0){AddText("",76);AddButton("Подключить через личный кабинет",()=>{}).Click+=ConnectAccountClicked;AddButton("Моя подписка и дополнительные способы",ShowSubscription);AddText("",80);AddText("",65);}
	else if(form.setupState.Step==1){AddText("",80);AddButton("Открыть скачивание и инструкцию",form.OpenSetupMarketplace);AddText("",76);AddButton("Дополнительно: скопировать старый код связи",form.CopyPairToken);}
else{
 var editor=new LabelEditor{owner=this};
 AddText("",76);
 editor.printer=new AppearanceCombo{DropDownStyle=ComboBoxStyle.DropDownList,Width=650,Height=44};
 // The selection is copied before PrinterChanged is subscribed on the next line, so filling the
 // combo does not trigger a printer switch.
 foreach(var item in form.printer.Items)editor.printer.Items.Add(item);editor.printer.SelectedItem=form.printer.SelectedItem;editor.changing=false;
 editor.printer.SelectedIndexChanged+=editor.PrinterChanged;
 body.Controls.Add(editor.printer);
 AddButton("Обновить список и проверить принтер",RefreshPrinters);
 AddButton("Скачать драйвер Xprinter",form.OpenDrivers);
 // Width is limited to 30–100 mm and height to 20–100 mm; the starting values come from the main
 // form's own fields.
 var row=new FlowLayoutPanel{Width=650,Height=54};editor.width=new ScrollSafeNumber{Minimum=30,Maximum=100,Value=form.labelWidth.Value,Width=95};editor.height=new ScrollSafeNumber{Minimum=20,Maximum=100,Value=form.labelHeight.Value,Width=95};
 row.Controls.Add(new Label{Text="Ширина, мм",AutoSize=true,Margin=new Padding(0,8,8,0)});row.Controls.Add(editor.width);
 row.Controls.Add(new Label{Text="Высота, мм",AutoSize=true,Margin=new Padding(18,8,8,0)});row.Controls.Add(editor.height);
 body.Controls.Add(new LabelSizeSelector(editor.width,editor.height){Width=650,Height=44});body.Controls.Add(row);
 editor.qr=new AppearanceCheck{Text="Печатать QR-код справа",Checked=form.labelQr.Checked,Width=650,Height=44};body.Controls.Add(editor.qr);
 preview=new PictureBox{Width=550,Height=145,SizeMode=PictureBoxSizeMode.Zoom};body.Controls.Add(preview);
 // Handlers are attached only after the initial values are set, so building the step does not mark
 // the draft dirty.
 editor.width.ValueChanged+=editor.WidthChanged;editor.height.ValueChanged+=editor.HeightChanged;editor.qr.CheckedChanged+=editor.QrChanged;
 editor.RenderPreview();
 // SaveDraft calls this delegate, so the save button always persists the editor of the currently
 // shown step.
 persistDraft=editor.Persist;
 AddButton("Сохранить параметры этикетки",SaveDraft);
 trial=AddButton("Напечатать пробную этикетку",()=>{});trial.Click+=PrintTrialClicked;
 paper=new AppearanceCheck{Text="Пробная этикетка вышла: размер и размещение правильные",Checked=form.setupState.PaperConfirmed,Width=650,Height=50};
 paper.CheckedChanged+=PaperConfirmedChanged;body.Controls.Add(paper);
 AddButton("После сверки бумаги — отдельная новая проба",StartNewTrial);
 enable=AddButton("Включить автопечать и завершить",EnableAutomatic);
MainForm.StyleButton(enable,true);}
// Added on every step, and moved to index 0 so the status text comes before the step's other
// controls.
live=new Label{Width=650,Height=100,AutoSize=true,MaximumSize=new Size(650,0),ForeColor=MainForm.Teal,Margin=new Padding(0,12,0,18)};body.Controls.Add(live);body.Controls.SetChildIndex(live,0);UpdateCaptions();RefreshStatus();
  }
  internal async void ConnectAccountClicked(object? sender,EventArgs e){
// The busy flag blocks a second click, and the finally block always clears it again. Any failure
// to get or open the link shows one message.
if(busy||form.license==null)return;busy=true;RefreshStatus();try{string u=await form.license.BeginAccountLinkAsync();OpenUrl(u);}catch{MessageBox.Show(dialog,"Не удалось открыть подключение. Проверьте интернет и попробуйте ещё раз.");}finally{busy=false;RefreshStatus();}
  }
  internal void ShowSubscription(){form.ShowLicenseDialogOwned(dialog);}
  /// <summary>
  /// The draft is saved first because ShowStep disposes the editor controls, which would discard
  /// unsaved values. PrinterPolicy.Select picks the index to restore in the filtered list, and the
  /// health check is invalidated before it runs again.
  /// </summary>
  internal void RefreshPrinters(){SaveDraftIfChanged();string current=form.printer.SelectedItem?.ToString();var available=PrinterPolicy.Filter(PrinterSettings.InstalledPrinters.Cast<string>());form.printer.Items.Clear();form.printer.Items.AddRange(available);form.printer.SelectedIndex=PrinterPolicy.Select(available,current);form.InvalidatePrinterHealth();form.RefreshPrinterHealth();ShowStep();}
  internal void SaveDraft(){persistDraft();}
  internal async void PrintTrialClicked(object? sender,EventArgs e){
// The trial id, profile and cleared paper confirmation are persisted before sending. The card is
// accepted only if no job with its id exists yet, and an Accept result other than "accepted" is
// treated as a failure. Every failure, including a refused send, ends in the same message.
if(busy||!form.SetupReprintQueueReady())return;string p=form.printer.SelectedItem as string;if(p==null)return;var profile=form.SetupProfile();if(profile==null)return;if(MessageBox.Show(dialog,"Напечатать ОДНУ пробную этикетку на "+p+"?","Проверка",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;busy=true;RefreshStatus();try{var card=form.SetupTrial();form.setupState.TrialId=card.Id;form.setupState.TrialProfile=profile;form.setupState.PaperConfirmed=false;form.PersistSetupState();if(!form.core.Jobs().Any(r=>r.Card.Id==card.Id)&&form.core.Accept(card,false)!="accepted")throw new InvalidOperationException();await form.SendOne(card,p,null);}catch{MessageBox.Show(dialog,"Проба не завершена. Проверьте причину ниже. Если передача драйверу не начиналась, можно исправить причину и повторить эту пробу.");}finally{busy=false;RefreshStatus();}
  }
  /// <summary>
  /// Each toggle is persisted at once, so the confirmation is kept if the dialog closes.
  /// </summary>
  internal void PaperConfirmedChanged(object? sender,EventArgs e){form.setupState.PaperConfirmed=paper.Checked;form.PersistSetupState();RefreshStatus();}
  /// <summary>
  /// Does nothing until a trial exists. The default button is No, so pressing Enter keeps the old
  /// trial.
  /// </summary>
  internal void StartNewTrial(){if(form.setupState.TrialId==null)return;if(MessageBox.Show(dialog,"Сначала проверьте бумагу и очередь Windows. Прежняя этикетка могла быть отправлена и может выйти позже. Создать отдельную НОВУЮ пробу?","Новая проба после сверки",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;form.setupState.ResetTrial();form.PersistSetupState();ShowStep();}
  /// <summary>
  /// Finish runs only if SetAutomaticPrinting left automatic printing requested and not paused for
  /// safety; if issues remain, the wizard stays open.
  /// </summary>
  internal void EnableAutomatic(){RefreshStatus();if(FinishIssues().Count>0)return;form.SetAutomaticPrinting(true,true);if(form.automaticRequested&&!form.automaticSafetyPaused)Finish();}
  /// <summary>
  /// The unsaved draft is saved before the step changes; if that throws, the step and controls stay
  /// as they were.
  /// </summary>
  internal void Back_Click(object? sender,EventArgs e){try{SaveDraftIfChanged();form.setupState.Step--;form.PersistSetupState();ShowStep();}catch{MessageBox.Show(dialog,"Не удалось сохранить параметры. Выберите принтер и проверьте свободное место.");}}
  internal void Save_Click(object? sender,EventArgs e){try{SaveDraftIfChanged();form.PersistSetupState();dialog.Close();}catch{MessageBox.Show(dialog,"Не удалось сохранить параметры. Выберите принтер и проверьте свободное место.");}}
  /// <summary>
  /// At the last step Next finishes instead of advancing; nothing happens while a trial or account
  /// link is running.
  /// </summary>
  internal void Next_Click(object? sender,EventArgs e){try{if(busy)return;if(form.setupState.Step<2){form.setupState.Step++;form.PersistSetupState();ShowStep();}else{Finish();}}catch{MessageBox.Show(dialog,"Не удалось сохранить настройку. Проверьте выбранный принтер и свободное место. Данные не удалены.");}}
  /// <summary>
  /// After a failed refresh the timer is stopped and Next disabled, so the same error is not shown
  /// on every tick.
  /// </summary>
  internal void Timer_Tick(object? sender,EventArgs e){try{RefreshStatus();}catch{timer.Stop();next.Enabled=false;MessageBox.Show(dialog,"Не удалось сохранить состояние настройки. Проверьте диск и подготовьте отчёт поддержки.");}}
  internal void Dialog_FormClosing(object? sender,FormClosingEventArgs e){
if(busy){e.Cancel=true;return;}
// Yes saves the draft, No drops it by reloading the saved layout, and Cancel keeps the dialog
// open. A failed save also keeps it open.
try{if(dirty){var r=MessageBox.Show(dialog,"Сохранить изменённые параметры этикетки перед закрытием?","Параметры этикетки",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question);if(r==DialogResult.Cancel){e.Cancel=true;return;}if(r==DialogResult.Yes)SaveDraftIfChanged();else{dirty=false;form.LoadLabelLayout();}}form.PersistSetupState();}catch{e.Cancel=true;MessageBox.Show(dialog,"Не удалось сохранить настройку. Проверьте выбранный принтер и свободное место.");}
  }
 }
 /// <summary>
 /// Holds the third step's controls for one ShowStep pass; the next rebuild creates a new editor.
 /// The changing flag silences PrinterChanged while the combo is set from code.
 /// </summary>
 sealed class LabelEditor{public bool changing;public AppearanceCombo printer;public ScrollSafeNumber width;public ScrollSafeNumber height;public AppearanceCheck qr;public SetupWizard owner;
  /// <summary>
  /// The draft is saved under the old printer before switching, and the trial is reset because it
  /// belonged to the old printer. If saving fails, the combo is set back to the form's selection
  /// with changing set, so this handler does not run again.
  /// </summary>
  internal void PrinterChanged(object? sender,EventArgs e){if(changing)return;if(printer.SelectedItem is string n){try{owner.SaveDraftIfChanged();owner.form.printer.SelectedItem=n;owner.form.setupState.ResetTrial();owner.form.PersistSetupState();owner.ShowStep();}catch{MessageBox.Show(owner.dialog,"Не удалось сохранить прежние параметры. Выбор принтера не изменён.");changing=true;printer.SelectedItem=owner.form.printer.SelectedItem;changing=false;}}}
  /// <summary>
  /// Starts from the form's draft settings and overrides only size and QR; the numbers are cast to
  /// int, so a fractional value is truncated.
  /// </summary>
  internal LabelSettings DraftSettings(){var settings=owner.form.DraftLabel();settings.Width=(int)width.Value;settings.Height=(int)height.Value;settings.Qr=qr.Checked?"right":"none";return settings;}
  /// <summary>
  /// The new bitmap is assigned before the old one is disposed, so the PictureBox never shows a
  /// disposed image.
  /// </summary>
  internal void RenderPreview(){var bitmap=Labels.Preview(MainForm.CreateLabelProbe(DraftSettings()),203);var old=owner.preview.Image;owner.preview.Image=bitmap;old?.Dispose();}
  internal void MarkChanged(){owner.dirty=true;RenderPreview();owner.RefreshStatus();}
  internal void WidthChanged(object? sender,EventArgs e){MarkChanged();}
  internal void HeightChanged(object? sender,EventArgs e){MarkChanged();}
  internal void QrChanged(object? sender,EventArgs e){MarkChanged();}
  /// <summary>
  /// Throws when no printer is selected, preferences are missing or labelBroken is set; SaveDraft
  /// lets that exception reach its caller. After a save the trial is reset, since a trial printed
  /// with the old settings no longer matches.
  /// </summary>
  internal void Persist(){string name=owner.form.printer.SelectedItem as string;if(name==null||owner.form.labelPreferences==null||owner.form.labelBroken)throw new InvalidOperationException("Выберите принтер и проверьте настройки");owner.form.labelPreferences.Save(name,DraftSettings());owner.form.LoadLabelLayout();owner.dirty=false;owner.form.setupState.ResetTrial();owner.form.PersistSetupState();owner.RefreshStatus();}
 }
 sealed class CardMatch{public VirtualCard card;
  /// <summary>
  /// Matches by card id only, so a receipt matches whatever card object carries that id.
  /// </summary>
  internal bool Matches(Receipt r){return r.Card.Id==card.Id;}
 }
 sealed class RangeResolveDialog{
public ComboBox list;public RangeItem[] items;public Form dialog;public RangeOperation op;public MainForm form;
 /// <summary>
 /// Acts only on items still in the "uncertain" state; an already decided item is left alone.
 /// </summary>
 internal void Resolve(bool again){if(list.SelectedIndex<0)return;var item=items[list.SelectedIndex];if(item.State!="uncertain")return;
 // Allowing a repeat replaces the card with a new manual cell that keeps a link to the old id
 // through SourceLabelId and plans it again. Otherwise the item is only marked skipped.
 if(again){if(MessageBox.Show(dialog,$"Разрешить повтор номера {item.Card.Cell}?\nПодтвердите: бумага НЕ вышла и в очереди Windows задания больше НЕТ. Иначе получится дубль.","Ручное решение после сверки",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;var old=item.Card;item.Card=MainForm.CreateManualCell(old.Cell,old.Device,op.Settings);item.Card.SourceLabelId=old.Id;item.State="planned";}else item.State="skipped";
 // The journal is saved before the list caption changes, so the decision is stored even if the
 // dialog is closed at once.
 form.RangeJournal().Save(op);list.Items[list.SelectedIndex]=item.Card.Cell+(again?" — повтор разрешён":" — пропущен после сверки");
 // The dialog closes with OK only once no item is left uncertain.
 if(items.All(x=>x.State!="uncertain")){dialog.DialogResult=DialogResult.OK;dialog.Close();}}
 internal void Exists_Click(object? sender,EventArgs e){Resolve(false);}
 internal void Retry_Click(object? sender,EventArgs e){Resolve(true);}
 internal void Close_Click(object? sender,EventArgs e){dialog.Close();}}
 sealed partial class RangeDialog{
public Label summary;public NumericUpDown start,count;public Button go;public bool running;public Label state;public RangeOperation selectedOperation;
public ComboBox recovery;public RangeOperation[] unfinished;public Button abandon;public Label info;public Form dialog;public bool stop;public Button close;
public RangeOperation[] allOperations;public LabelSettings settings;public MainForm.RangePrinter owner;
public Func<bool> stopped;public RangeDialog(){}
/// <summary>
/// RangeEnd throws ArgumentException for a range it rejects; the message is then shown and Start is
/// disabled.
/// </summary>
internal void UpdateSummary(){try{summary.Text=$"Ячейки {start.Value}–{MainForm.RangeEnd((int)start.Value,(int)count.Value)} · {count.Value} этикеток";go.Enabled=!running;}catch(ArgumentException e){summary.Text="Проверьте диапазон";state.Text=e.Message;go.Enabled=false;}}
internal void Start_ValueChanged(object? sender,EventArgs e){UpdateSummary();}internal void Count_ValueChanged(object? sender,EventArgs e){UpdateSummary();}
/// <summary>
/// Entry 0 of the recovery list is a new range, and entry k maps to unfinished[k - 1]. While a
/// saved operation is selected, its own start and count are shown and cannot be edited.
/// </summary>
internal void Recovery_SelectedIndexChanged(object? sender,EventArgs e){selectedOperation=recovery.SelectedIndex>0?unfinished[recovery.SelectedIndex-1]:null;abandon.Enabled=selectedOperation!=null;start.Enabled=count.Enabled=selectedOperation==null;if(selectedOperation!=null){start.Value=selectedOperation.Start;count.Value=selectedOperation.Count;state.Text=$"Сохранённый диапазон: {selectedOperation.Submitted} передано. Неизвестные номера потребуют сверки.";go.Text="Продолжить после сверки";info.Text=$"{selectedOperation.Printer} · {selectedOperation.Settings.Width} × {selectedOperation.Settings.Height} мм · без QR";}else{state.Text="";go.Text="Напечатать диапазон";info.Text=$"{owner.name} · {settings.Width} × {settings.Height} мм · без QR";}UpdateSummary();}
/// <summary>
/// Items not yet submitted are marked skipped and the operation complete, so it is no longer
/// offered for recovery. The journal is saved and then compacted.
/// </summary>
internal void Abandon_Click(object? sender,EventArgs e){if(running||selectedOperation==null)return;if(MessageBox.Show(dialog,"Завершить этот диапазон БЕЗ отправки оставшихся этикеток?\nУже переданные задания и неизвестные результаты останутся в журнале печати. Остаток этого диапазона больше не будет предлагаться.","Не печатать остаток",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;foreach(var i in selectedOperation.Items.Where(x=>x.State!="submitted"))i.State="skipped";selectedOperation.State="complete";owner.form.RangeJournal().Save(selectedOperation);owner.form.RangeJournal().Compact();dialog.Close();}
/// <summary>
/// While printing runs, closing only sets the stop flag, and the run stops after the current label.
/// </summary>
internal void Close_Click(object? sender,EventArgs e){if(running){stop=true;close.Enabled=false;state.Text="Останавливаем после текущей этикетки…";}else dialog.Close();}
/// <summary>
/// Cancels the close while running, so the window stays until the run sees the stop flag.
/// </summary>
internal void Dialog_FormClosing(object? sender,FormClosingEventArgs e){if(running){stop=true;e.Cancel=true;close.Enabled=false;state.Text="Останавливаем после текущей этикетки…";}}
internal bool IsStopped(){return stop;}
}
 sealed class RangePrinter{public string name;public MainForm form;
  /// <summary>
  /// Matches by printer name alone, compared as exact strings.
  /// </summary>
  internal bool UsesPrinter(RangeOperation x){return x.Printer==name;}
 }}
