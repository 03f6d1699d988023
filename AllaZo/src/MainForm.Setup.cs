using System.Security.Cryptography;
using System.Text;
namespace AllaZo;
public sealed partial class MainForm:Form{
 // Licence. The check itself stays in LicenseService; these members only show its state and
 // refuse a print when it does not allow one.
 void InitializeLicensing(){licenseButton.Click+=(_,_)=>ShowLicenseDialogOwned(this);RefreshLicenseAppearance();}
 /// <summary>
 /// Null when printing is allowed or when there is no licence service (tests); otherwise the
 /// service's own status text.
 /// </summary>
 string? LicensePauseReason()=>license==null||license.CanPrint?null:license.Snapshot.Message;
 void EnsureLicenseForPrint(VirtualCard card){if(LicensePauseReason() is{} reason)throw new LicensePrintDeniedException(reason);}
 void RefreshLicenseAppearance(){if(license!=null)ShowLicense(licenseCaption);}
 /// <summary>The licence status and, while printing is allowed, until when the permit holds.</summary>
 void ShowLicense(Label target){var s=license!.Snapshot;target.Text=s.Message+(s.CanPrint&&s.ExpiresAt is long until?"\nДопуск печати проверен до "+DateTimeOffset.FromUnixTimeSeconds(until).ToLocalTime().ToString("dd.MM.yyyy HH:mm")+".":"");target.ForeColor=s.CanPrint?Ink:Amber;}
 /// <summary>
 /// One subscription dialog at a time: status, a CELL key, the account link, a new check and
 /// renewal. Closing is refused while a request runs.
 /// </summary>
 void ShowLicenseDialogOwned(Form owner){
  if(license==null)return;
  if(licenseDialog!=null&&!licenseDialog.IsDisposed){licenseDialog.Activate();return;}
  using Form dialog=new(){Text="Подписка и оплата",ClientSize=new Size(560,420),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MinimizeBox=false,MaximizeBox=false,ShowInTaskbar=false,Font=Font,BackColor=Canvas,Padding=new Padding(18)};
  var body=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false};dialog.Controls.Add(body);
  var state=new Label{Width=520,Height=96,ForeColor=Ink};var key=new TextBox{Width=520,AccessibleName="Лицензия CELL"};
  var activate=new Button{Text="Ввести лицензию CELL"};var link=new Button{Text="Подключить через личный кабинет"};var check=new Button{Text="Проверить подписку ещё раз"};var renew=new Button{Text="Продлить подписку"};var close=new Button{Text="Закрыть",DialogResult=DialogResult.Cancel};
  body.Controls.Add(state);body.Controls.Add(new Label{Text="Лицензия CELL",AutoSize=true,ForeColor=Muted});body.Controls.Add(key);
  foreach(var b in new[]{activate,link,check,renew,close}){StyleButton(b,b==activate);b.Width=520;b.Margin=new Padding(0,6,0,0);body.Controls.Add(b);}
  dialog.CancelButton=close;bool busy=false;
  void ShowState(){ShowLicense(state);activate.Enabled=link.Enabled=check.Enabled=renew.Enabled=key.Enabled=!busy;close.Enabled=!busy;}
  async void Run(Func<Task> work){if(busy)return;busy=true;ShowState();try{await work();}catch(LicenseException e){MessageBox.Show(dialog,e.Message,"Подписка");}catch{MessageBox.Show(dialog,"Не удалось выполнить. Проверьте интернет и повторите.","Подписка");}finally{busy=false;ShowState();RefreshLicenseAppearance();}}
  activate.Click+=(_,_)=>Run(async()=>{await license.ActivateAsync(key.Text);key.Clear();});
  link.Click+=(_,_)=>Run(async()=>OpenUrl(await license.BeginAccountLinkAsync()));
  check.Click+=(_,_)=>Run(()=>license.RefreshAsync());
  renew.Click+=(_,_)=>Run(()=>{OpenUrl(license.RenewUrl);return Task.CompletedTask;});
  dialog.FormClosing+=(_,e)=>{if(busy)e.Cancel=true;};
  // The service refreshes in the background, so the status is re-read every second.
  using System.Windows.Forms.Timer poll=new(){Interval=1000};poll.Tick+=(_,_)=>ShowState();
  licenseDialog=dialog;ShowState();poll.Start();
  try{dialog.ShowDialog(owner);}finally{poll.Stop();licenseDialog=null;}
 }
 // Label layout of the selected printer.
 /// <summary>
 /// The card as it would print on this printer (LabelPreferences.Apply); manual cells keep their
 /// label without QR whatever the printer's layout says.
 /// </summary>
 VirtualCard CardForPrinter(VirtualCard card,string printer,bool import){var next=(labelPreferences??throw new InvalidOperationException("Параметры этикетки недоступны. Проверьте файл настроек.")).Apply(card,printer,import);if(IsManualCell(card))next.LabelSettings.Qr="none";return next;}
 VirtualCard CardForPreview(VirtualCard card)=>labelPreferences!=null&&printer.SelectedItem is string name?CardForPrinter(card,name,false):card;
 void UpdateLabelControls(){bool safe=!printing&&!updating&&!rangePrinting&&!manualEntryOpen&&!labelBroken&&printer.SelectedItem!=null;labelPreset.Enabled=labelLeft.Enabled=labelTop.Enabled=labelQr.Enabled=labelRotation.Enabled=labelSave.Enabled=safe;labelPreset.RefreshFields();labelProbe.Enabled=safe&&!emergencyStopped;}
 /// <summary>
 /// Fills the label controls from the selected printer's saved layout (else the legacy one, else
 /// the defaults) without marking the draft changed, and records which printer they belong to.
 /// </summary>
 void LoadLabelLayout(){
  string? name=printer.SelectedItem as string;LabelSettings? saved=name==null?null:labelPreferences?.Load(name);var settings=saved??core.LegacyLayout??new LabelSettings();
  labelSync=true;
  try{labelWidth.Value=settings.Width;labelHeight.Value=settings.Height;labelLeft.Value=(decimal)settings.Left;labelTop.Value=(decimal)settings.Top;labelQr.Checked=settings.Qr=="right";labelRotation.SelectedIndex=settings.Rotation==180?1:0;labelPreset.LoadSize();}
  finally{labelSync=false;}
  layoutPrinter=name;labelDraftDirty=false;core.SetPrintLayout(saved,name);
  labelNote.Text=name==null?"Выберите принтер.":saved==null?"Для этого принтера параметры ещё не сохранены. Проверьте размер и нажмите «Применить параметры».":"Параметры этикетки сохранены для этого принтера.";
  RenderLabelDraft();
 }
 void RenderLabelDraft(){var bitmap=Labels.Preview(CreateLabelProbe(DraftLabel()),203);var old=labelPreview.Image;labelPreview.Image=bitmap;old?.Dispose();}
 void SaveLabelDraft(){
  if(printer.SelectedItem is not string name||labelPreferences==null||labelBroken)return;
  try{labelPreferences.Save(name,DraftLabel());}catch(Exception ex){labelNote.Text="Параметры не сохранены: "+ex.Message;return;}
  LoadLabelLayout();UpdatePrintButton();
 }
 /// <summary>
 /// One probe label with the saved parameters, after a confirmation, through SendOne like every
 /// other print.
 /// </summary>
 async Task PrintLabelProbe(){
  if(emergencyStopped||printing||updating||rangePrinting||manualEntryOpen||printer.SelectedItem is not string target)return;
  if(labelDraftDirty){labelNote.Text="Сначала нажмите «Применить параметры»: проба печатается с сохранёнными параметрами.";return;}
  manualEntryOpen=true;UpdatePrintButton();
  try{
   if(MessageBox.Show(this,"Напечатать ОДНУ пробную этикетку на "+target+"?","Пробная этикетка",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
   if(printing||updating||rangePrinting||emergencyStopped||target!=printer.SelectedItem?.ToString()){ReportPrintError("Состояние печати или принтер изменились. Проба не отправлена.");return;}
   var card=CreateLabelProbe(labelPreferences?.Load(target)??DraftLabel());
   if(core.Accept(card,false)!="accepted")throw new InvalidOperationException("задание не сохранено");
   await SendOne(card,target);
  }catch(Exception ex){ReportPrintError("Пробная этикетка не напечатана: "+ex.Message);}
  finally{manualEntryOpen=false;UpdatePrintButton();CaptureAutomaticJobs();}
 }
 /// <summary>
 /// A sample label (cell 26-1, a product code) with these settings; the id is new unless given.
 /// </summary>
 static VirtualCard CreateLabelProbe(LabelSettings settings,string? id=null){
  id??=Guid.NewGuid().ToString();
  return new(){Id=id,Device="ebc4accf-9494-42ef-bf72-102b88b8be7c",ItemHash=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id))).ToLowerInvariant(),Cell="26-1",Barcode="61305972-0133-1",Pvz=new("LOCAL-PROBE","ПРОБНАЯ ЭТИКЕТКА"),Synthetic=true,CodeKind="product_barcode",BarcodeSource="request_only",PreparedAt=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),ObservedAt=DateTimeOffset.UtcNow,LabelSettings=LabelPreferences.Copy(settings)};
 }
 // Setup wizard.
 /// <summary>
 /// The wizard's trial label: the same device and id while setupState.TrialId is set, so the
 /// durable print record of that trial is found again.
 /// </summary>
 VirtualCard SetupTrial()=>CreateLabelProbe((printer.SelectedItem is string p?labelPreferences?.Load(p):null)??DraftLabel(),setupState.TrialId);
 string? SetupProfile()=>printer.SelectedItem is string p&&labelPreferences?.Load(p) is{} label?SetupProgress.Profile(p,label,TransportForPrinter(p)):null;
 /// <summary>
 /// The wizard opens from "Подключить рабочее место", and by itself once the window is shown when
 /// SetupProgress.ShouldOpen says so (never in tests). An unreadable saved state does not open a
 /// fresh wizard by itself.
 /// </summary>
 void InitializeOnboarding(bool test){
  setupButton.Click+=(_,_)=>ShowSetupWizard();
  if(!test)try{setupStore=new(core.DataRoot);setupState=setupStore.Load();}catch{return;}
  if(!SetupProgress.ShouldOpen(test,core.Jobs().Length>0,setupState))return;
  // A start with --background hides the window on its first Shown; the wizard then waits until
  // the window is shown.
  void Open(object? sender,EventArgs e){Shown-=Open;VisibleChanged-=Open;BeginInvoke(new Action(()=>{if(Visible)ShowSetupWizard();else VisibleChanged+=Open;}));}
  Shown+=Open;
 }
 void ShowSetupWizard(){
  if(setupOpen||printing||updating||rangePrinting||recoveryPrinting||manualEntryOpen||installationExitPending)return;
  // Steps run 0 to 2 here; a stored later step resumes at the last one.
  if(setupState.Step>2)setupState.Step=2;
  var wizard=new SetupWizard{form=this};
  wizard.dialog=new Form{Text="ЯчейкаПро · Подключение рабочего места",ClientSize=new Size(720,800),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MinimizeBox=false,MaximizeBox=false,ShowInTaskbar=false,Font=Font,BackColor=Canvas,Padding=new Padding(20)};
  wizard.steps=new Label{Dock=DockStyle.Top,Height=42,Font=new Font("Segoe UI",14F),ForeColor=Ink};
  wizard.body=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true};
  var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=54,FlowDirection=FlowDirection.RightToLeft};
  wizard.next=new Button();wizard.save=new Button{Text="Сохранить и закрыть"};wizard.back=new Button{Text="Назад"};
  StyleButton(wizard.next,true);StyleButton(wizard.save,false);StyleButton(wizard.back,false);wizard.next.Width=170;wizard.save.Width=210;wizard.back.Width=120;
  buttons.Controls.AddRange(new Control[]{wizard.next,wizard.save,wizard.back});
  wizard.dialog.Controls.Add(wizard.body);wizard.dialog.Controls.Add(buttons);wizard.dialog.Controls.Add(wizard.steps);
  wizard.back.Click+=wizard.Back_Click;wizard.save.Click+=wizard.Save_Click;wizard.next.Click+=wizard.Next_Click;wizard.timer.Tick+=wizard.Timer_Tick;wizard.dialog.FormClosing+=wizard.Dialog_FormClosing;
  setupOpen=true;UpdatePrintButton();
  try{setupState.Started=true;PersistSetupState();wizard.ShowStep();wizard.timer.Start();wizard.dialog.ShowDialog(this);}
  catch{MessageBox.Show(this,"Не удалось открыть мастер подключения. Проверьте диск и подготовьте отчёт поддержки.","Подключение рабочего места");}
  finally{wizard.timer.Dispose();wizard.preview?.Image?.Dispose();wizard.dialog.Dispose();setupOpen=false;UpdatePrintButton();CaptureAutomaticJobs();}
 }
 sealed partial class SetupWizard{
  internal MainForm form;internal Form dialog;internal FlowLayoutPanel body;internal Label steps,live;internal Button next,save,back,trial,enable;internal CheckBox paper;internal PictureBox preview;internal Action persistDraft;internal bool busy,dirty;
  internal readonly System.Windows.Forms.Timer timer=new(){Interval=1000};
  /// <summary>A text line of the given height.</summary>
  internal void AddText(string text,int height){body.Controls.Add(new Label{Text=text,Width=650,Height=height,ForeColor=MainForm.Ink});}
  /// <summary>A button running the action; a failure is shown, not thrown out of the click.</summary>
  internal Button AddButton(string text,Action onClick){var b=new Button{Text=text};MainForm.StyleButton(b,false);b.Width=650;b.Height=44;b.Click+=(_,_)=>{try{onClick();}catch(Exception ex){MessageBox.Show(dialog,"Не удалось выполнить: "+ex.Message,"Подключение рабочего места");}};body.Controls.Add(b);return b;}
  /// <summary>Captions of the step and the view scrolled back to its top.</summary>
  internal void UpdateCaptions(){next.Text=form.setupState.Step<2?"Далее":"Готово";body.AutoScrollPosition=new Point(0,0);}
  /// <summary>
  /// Why the wizard cannot finish yet; empty when SetupProgress.CanFinish holds.
  /// </summary>
  internal List<string> FinishIssues(){
   var issues=new List<string>();string? p=form.printer.SelectedItem as string;string? profile=form.SetupProfile();string? licence=form.LicensePauseReason();
   bool connected=licence==null&&form.core.LastContact.HasValue,ready=form.SimulatorTargetReady(),configured=!dirty&&!form.labelDraftDirty&&profile!=null,sent=form.SetupVerificationOpen(),paperOk=form.setupState.PaperConfirmed,same=profile!=null&&form.setupState.MatchesProfile(profile);
   if(SetupProgress.CanFinish(connected,ready,configured,sent,paperOk,same))return issues;
   if(licence!=null)issues.Add(licence);
   if(!form.core.LastContact.HasValue)issues.Add("Расширение ещё не связалось с программой.");
   if(!ready)issues.Add(p==null?"Выберите принтер.":"Принтер не готов: "+form.printerHealth.Text+".");
   if(!configured)issues.Add("Сохраните параметры этикетки.");
   if(!sent)issues.Add("Напечатайте пробную этикетку.");else if(!same)issues.Add("Параметры изменились после пробы. Сверьте бумагу и создайте новую пробу.");
   if(!paperOk)issues.Add("Проверьте пробную этикетку на бумаге и отметьте результат.");
   return issues;
  }
  /// <summary>
  /// Refreshes buttons and the status line; runs every second.
  /// </summary>
  internal void RefreshStatus(){
   int step=form.setupState.Step;back.Enabled=!busy&&step>0;next.Enabled=save.Enabled=!busy;
   if(paper!=null){if(paper.Checked!=form.setupState.PaperConfirmed)paper.Checked=form.setupState.PaperConfirmed;paper.Enabled=!busy&&form.SetupVerificationOpen();}
   if(trial!=null)trial.Enabled=!busy&&!dirty&&form.printer.SelectedItem!=null&&form.SetupReprintQueueReady();
   if(step<2){if(live!=null)live.Text=step==0?form.license?.Snapshot.Message??"":form.core.LastContact is{} contact?"Расширение на связи: "+MainForm.ContactAgeCaption(contact,DateTimeOffset.UtcNow)+".":"Ждём расширение. Нажмите «Связать с программой» в его настройках.";return;}
   var issues=FinishIssues();if(enable!=null)enable.Enabled=!busy&&issues.Count==0;
   if(live!=null)live.Text=issues.Count==0?"Всё проверено. Можно включить автопечать и завершить.":string.Join("\n",issues);
  }
  /// <summary>Saves a changed label draft; throws when it cannot be saved.</summary>
  internal void SaveDraftIfChanged(){if(dirty)persistDraft?.Invoke();}
  /// <summary>
  /// Finishes the wizard when nothing blocks it; otherwise says what is missing.
  /// </summary>
  internal void Finish(){SaveDraftIfChanged();var issues=FinishIssues();if(issues.Count>0){RefreshStatus();MessageBox.Show(dialog,string.Join("\n",issues),"Настройка не завершена");return;}form.setupState.Completed=true;form.PersistSetupState();dialog.Close();}
 }
 // Events dialog.
 /// <summary>One journal row as the events dialog shows it.</summary>
 sealed record JournalEvent(string Message,string? Kind,string? Status,string? Mode,string? Code,string? Error);
 /// <summary>
 /// Newest first; the list is rebuilt only when the journal changed, keeping the selection.
 /// </summary>
 void PopulateEvents(Form dialog,ListView list,Label summary){
  if(dialog.IsDisposed||dialog.IsHandleCreated&&!dialog.Visible)return;
  var status=core.Journal.Status;
  summary.Text=(status.Available?"":"Журнал не записывается: проверьте диск. ")+$"Событий: {status.Retained}. Не записано: {status.Dropped}."+(status.ReadErrors>0?$" Нечитаемых строк: {status.ReadErrors}.":"");
  var rows=core.Journal.Snapshot().OrderByDescending(e=>e.At).ToArray();
  if(list.Items.Count==rows.Length&&(rows.Length==0||list.Items[0].Name==rows[0].Id))return;
  string? selected=list.SelectedItems.Count>0?list.SelectedItems[0].Name:null;
  list.BeginUpdate();
  try{
   list.Items.Clear();
   foreach(var e in rows){
    var d=DiagnosticCatalog.For(e.Code);
    var item=new ListViewItem(new[]{e.At.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"),e.Source switch{"extension"=>"Расширение","api"=>"Локальный API",_=>"Программа"},d.Message,e.QueueCount?.ToString()??"",e.Cell??""}){Name=e.Id,Tag=new JournalEvent(d.Message+"\nЧто сделать: "+d.Action,e.LabelId is{} label?"Задание "+label:null,e.HttpStatus is{} http?"HTTP "+http:null,e.DiagnosticLost is{} lost?"Потеряно записей: "+lost:null,"Код: "+d.Code,e.ErrorId is{} error?"Ошибка "+error:null)};
    list.Items.Add(item);if(e.Id==selected)item.Selected=true;
   }
  }
  finally{list.EndUpdate();}
 }
}
