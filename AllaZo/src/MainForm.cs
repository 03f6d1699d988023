/*
 * Runs the main window of a label-printing desk app. It lists card receipts from the Coordinator,
 * previews the selected label, and lets the operator send one test label or repeat the last one to
 * a chosen printer. The flags printing, updating, rangePrinting, manualEntryOpen and
 * emergencyStopped are shared by every action, and UpdatePrintButton recomputes which controls are
 * enabled from them. Coordinator changes reach RefreshJobs through BeginInvoke. A one-second timer
 * refreshes printer health and status, flushes telemetry and picks up automatic jobs.
 * ReprintFromBrowser can be called from any thread; it posts its work to the UI thread and answers
 * through a task.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using System.Windows.Forms.VisualStyles;
namespace AllaZo;
public sealed partial class MainForm:Form{
 readonly ComboBox printer=new AppearanceCombo{Width=260,DropDownStyle=ComboBoxStyle.DropDownList};readonly Button print=new(){Text="Пробная печать ОДНОЙ этикетки",AutoSize=true,Enabled=false};readonly Button update=new(){Text="Проверить обновления",AutoSize=true};readonly Button reprint=new(){Text="Повтор последней (пробел в Ozon)",AutoSize=true,Enabled=false};readonly ListView jobs=new(){Dock=DockStyle.Fill,View=View.Details,FullRowSelect=true,MultiSelect=false};readonly PictureBox picture=new(){Dock=DockStyle.Fill,SizeMode=PictureBoxSizeMode.Zoom,BackColor=Color.White};readonly Label detail=new(){Dock=DockStyle.Bottom,Height=140},status=new(){Dock=DockStyle.Bottom,Height=60};readonly System.Windows.Forms.Timer timer=new(){Interval=1000};readonly NotifyIcon tray=new(){Icon=SystemIcons.Application,Text="TeltaTec · Печать",Visible=true};readonly Icon appBrandIcon=BrandAssets.AppIcon();readonly Icon trayBrandIcon=BrandAssets.TrayIcon();readonly Label connectionBadge=new(),printerBadge=new(),modeBadge=new(),selectionTitle=new(),selectionResult=new(),selectionTime=new(),footerCount=new();readonly Button settingsButton=new(),detailsButton=new(),printPageButton=new();readonly Panel viewHost=new(),mainView=new(),settingsView=new(),detailsView=new(),journalView=new();readonly Button manualMenuButton=new(),journalButton=new();readonly Label journalSelectionCaption=new();readonly Label emptyPreview=new();readonly ToolTip appearanceTip=new();
 readonly Label workflowBanner=new(),lastTransferCaption=new(),paperCaption=new(),repeatHint=new();
 readonly CheckBox automaticToggle=new AutoPrintSwitch{Text="Автоматически печатать новые товары"};
 readonly Button manualCellButton=new Button{Text="Ручная ячейка"};
 string automaticPrinter="",automaticNote="",automaticSafetyNote="";
 readonly Button resumeAutomaticButton=new(){Text="Продолжить после проверки",Visible=false};
 readonly Button eventsButton=new(){Text="Журнал событий"};
readonly Label lastCellTitle=new(),lastCellNumber=new(),observerReason=new();
 PrinterHealth printerHealth=new(false,"Проверяем принтер",0);
 readonly ComboBox labelRotation=new AppearanceCombo{DropDownStyle=ComboBoxStyle.DropDownList};
 readonly NumericUpDown labelWidth=new ScrollSafeNumber{Minimum=30,Maximum=100,Value=40},labelHeight=new ScrollSafeNumber{Minimum=20,Maximum=100,Value=30},labelLeft=new ScrollSafeNumber{Minimum=0,Maximum=5,DecimalPlaces=1,Increment=.5M},labelTop=new ScrollSafeNumber{Minimum=0,Maximum=5,DecimalPlaces=1,Increment=.5M};
 readonly CheckBox labelQr=new AppearanceCheck{Text="Печатать QR-код справа",Checked=true,AutoSize=true};
 readonly Button labelSave=new(){Text="Применить параметры"},labelProbe=new(){Text="Пробная этикетка"};
 readonly Label labelNote=new(){Height=62,ForeColor=Muted};
 readonly PictureBox labelPreview=new(){Height=150,SizeMode=PictureBoxSizeMode.Zoom,BackColor=Color.FromArgb(246,248,247)};
 Form? eventsDialog;
 readonly Label licenseCaption=new(){AutoSize=false};readonly Button licenseButton=new(){Text="Подписка и оплата"};
 readonly Button setupButton=new(){Text="Подключить рабочее место"};
 SetupProgress setupState=new();
 readonly Button rangeButton=new(){Text="Печать диапазона"};
 readonly Button recoveryButton=new(){Text="Требуют внимания"};
 /// <summary>
 /// Starts at -1, so the first revision comparison differs from any real revision that is zero or
 /// higher.
 /// </summary>
 long recoveryRevision=-1;
 readonly ComboBox transportMode=new AppearanceCombo{DropDownStyle=ComboBoxStyle.DropDownList},transportSpeed=new AppearanceCombo{DropDownStyle=ComboBoxStyle.DropDownList},transportDpi=new AppearanceCombo{DropDownStyle=ComboBoxStyle.DropDownList};
 readonly NumericUpDown transportGap=new ScrollSafeNumber{Minimum=0,Maximum=6,DecimalPlaces=1,Increment=.1M,Value=2.0M};
 readonly Label transportHint=new(){Height=80};
 /// <summary>
 /// The default transport is the Windows mode at 203 dpi with a 2.0 gap. ShowReceipt uses this 203
 /// dpi whenever the mode is not "tspl".
 /// </summary>
 PrintTransport currentTransport=new("windows",203,2.0,0);
 readonly Label startupStatusNote=new(){AutoSize=false,ForeColor=Muted,Font=new Font("Segoe UI",9F)};
 readonly Button startupWindowsSettings=new(){AccessibleName="Проверить автозагрузку Windows"};
 Func<string,Task<PrinterHealth>>? printerProbe; Task<PrinterHealth>? printerCheckTask;
 string? checkedPrinter,checkingPrinter; DateTimeOffset printerCheckedAt;
 /// <summary>
 /// Generation counters let a printer check that finishes late be recognised as belonging to an
 /// older target.
 /// </summary>
 long printerHealthGeneration,printerTargetGeneration;
 bool installationExitPending;
 LabelSizeSelector labelPreset=LabelSizeSelector.Detect(40,30);
 LabelPreferences? labelPreferences;bool labelSync,labelInitialized,labelBroken;
 string? layoutPrinter;bool labelDraftDirty;
 readonly LicenseService? license;
 Form? licenseDialog;SetupProgressStore? setupStore;
 bool setupOpen,pairingPromptOpen;
 bool rangePrinting,recoveryPrinting,emergencyStopped,fittingHistory;int recoveryCount;
 RangeLedger? rangeLedger;
 /// <summary>
 /// lastPrintedCard and lastPrintedPrinter feed both the reprint button and ReprintFromBrowser.
 /// When submit is non-null the form is in test mode, and Disposed does not stop PrintWorker.
 /// </summary>
 readonly Action<VirtualCard,string>? submit;readonly ManualPrinter manual;readonly Coordinator core;bool printing,updating,checkingUpdate,exiting;VirtualCard? lastPrintedCard;string? lastPrintedPrinter;Action<string>? printErrorTest;
 AttentionResolutionStore? attentionStore;string? attentionError;
 Func<VirtualCard,string,bool>? simulatorApprovalTest;Func<string,string,bool>? simulatorSessionApprovalTest;
 bool simulatorRequest;SimulatorPrintSession? simulatorSession;
 TransportPreferences? transportPreferences;bool transportSync;string? transportPrinter;
 AutomaticPrintQueue? automaticQueue;AutomaticPrintPreferences? automaticPreferences;
 AutomaticSafetyStore? automaticSafetyStore;bool automaticRequested,automaticDraining,automaticSync,manualEntryOpen;
 bool automaticPersistenceBroken,automaticSafetyPaused,automaticTargetNeedsChoice;
 bool automaticPrinterWait;DateTimeOffset automaticPrinterWaitAfter;
 /// <summary>
 /// A license service is created only in production mode, when no test printer or test submit is
 /// given. Start is called only when the service was not supplied by a test. The print-status
 /// function is handed to the coordinator so that its history reflects ManualPrinter state.
 /// </summary>
 public MainForm(Coordinator c,ManualPrinter? testPrinter=null,Action<VirtualCard,string>? testSubmit=null,LicenseService? testLicense=null){submit=testSubmit;core=c;license=testLicense??(testPrinter==null&&testSubmit==null?new LicenseService(core.DataRoot):null);if(testLicense==null)license?.Start();manual=testPrinter??new ManualPrinter(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"VallaLix"),core.Telemetry);core.SetPrintHistoryReader(manual.Status);
  Text="TeltaTec — Печать · "+BuildVersion.Text;Size=new Size(1180,860);MinimumSize=new Size(960,720);Font=new Font("Segoe UI",10);Padding=new Padding(0);BackColor=Color.FromArgb(245,247,246);DoubleBuffered=true;Icon=appBrandIcon;tray.Icon=trayBrandIcon;
  var tools=new FlowLayoutPanel();
  Button guide=new(){Text="Связать с расширением",AutoSize=true};guide.Click+=(_,_)=>MessageBox.Show(this,"Откройте настройки расширения TeltaTec в Хроме и нажмите «Связать с программой». Затем подтвердите запрос в этой программе. Код вручную переносить не нужно.\n\nРучной код для прежних установок доступен в мастере подключения, шаг «Расширение», дополнительные настройки.","Подключение расширения");tools.Controls.Add(guide);
  Button diagnostics=new(){Text="ZIP для поддержки",AutoSize=true};diagnostics.Click+=(_,_)=>ExportDiagnostics();tools.Controls.Add(diagnostics);
  tools.Controls.Add(update);update.Click+=async(_,_)=>await CheckUpdate(true);
  // Update timers are created only in production mode, so tests never trigger update checks.
  var selection=new PrinterSelection{form=this};if(testPrinter==null&&testSubmit==null){
   // The exclusive upper bound gives a startup delay from 1000 to 300000 ms, that is 1 second to 5
   // minutes.
   int delay=RandomNumberGenerator.GetInt32(1000,300001);
   var timers=new UpdateTimers{selection=selection,startupUpdate=new(){Interval=delay}};timers.startupUpdate.Tick+=timers.StartupUpdate_Tick;Shown+=timers.Form_Shown;
   // 21600000 ms is 6 hours. The random addition of up to 900000 ms makes the periodic check fall
   // between 6 h and 6 h 15 min.
   timers.updateTimer=new(){Interval=21600000+RandomNumberGenerator.GetInt32(0,900001)};timers.updateTimer.Tick+=timers.UpdateTimer_Tick;timers.updateTimer.Start();
   FormClosed+=timers.Form_FormClosed;
  }
  // Preferences are null in test mode, so PrinterPolicy.Select receives a null saved choice.
  selection.preferences=testPrinter==null&&testSubmit==null?new PrinterPreferences(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"VallaLix")):null;
  // The change handler is attached only after SelectedIndex is set. The initial selection
  // therefore does not run Printer_Changed.
  var installed=PrinterPolicy.Filter(PrinterSettings.InstalledPrinters.Cast<string>());foreach(var p in installed)printer.Items.Add(p);printer.SelectedIndex=PrinterPolicy.Select(installed,selection.preferences?.Load());RefreshPrinterHealth();printer.SelectedIndexChanged+=selection.Printer_Changed;tools.Controls.Add(printer);tools.Controls.Add(print);print.Click+=async(_,_)=>await PrintSelected();tools.Controls.Add(reprint);reprint.Click+=async(_,_)=>await ReprintLast();
  var startup=new AppearanceCheck{Text="Запускать вместе с Windows",AutoSize=true};bool testMode=testPrinter!=null||testSubmit!=null;InitializeStartupControl(startup,testMode);tools.Controls.Add(startup);
  // Closing is refused while a print, update or range job runs, and exiting is reset so the next
  // close hides again. A user close without the tray's Exit item only hides the window to the
  // tray.
  var trayMenu=new ContextMenuStrip();trayMenu.Items.Add("Остановить тестовую печать",null,(_,_)=>StopSimulatorSession());trayMenu.Items.Add("Открыть",null,(_,_)=>{Show();WindowState=FormWindowState.Normal;Activate();});trayMenu.Items.Add("Выйти",null,(_,_)=>{exiting=true;Close();});tray.ContextMenuStrip=trayMenu;tray.DoubleClick+=(_,_)=>{Show();WindowState=FormWindowState.Normal;Activate();};FormClosing+=(_,e)=>{if(printing||updating||rangePrinting){e.Cancel=true;exiting=false;MessageBox.Show(updating?"Дождитесь завершения обновления.":"Дождитесь завершения отправки принтеру.");return;}if(!exiting&&e.CloseReason==CloseReason.UserClosing){e.Cancel=true;Hide();}};
  BuildAppearance(guide,diagnostics,startup);
  InitializeLicensing();
  // Disposing a container also disposes any controls still in its Controls collection at this
  // point.
  tools.Dispose();
  jobs.Columns.Add("Время",92);jobs.Columns.Add("ПВЗ",160);jobs.Columns.Add("Ячейка",105);jobs.Columns.Add("Результат",430);jobs.ClientSizeChanged+=(_,_)=>FitHistoryAppearance();Shown+=(_,_)=>FitHistoryAppearance();
  // Each row's Tag holds its Receipt; selecting a row renders that receipt.
  jobs.SelectedIndexChanged+=(_,_)=>{if(jobs.SelectedItems.Count>0)ShowReceipt((Receipt)jobs.SelectedItems[0].Tag);};
  // Each tick swallows flush failures so that one failing flush does not stop the status refresh
  // or the automatic capture. FormClosed detaches from core.Changed, so the coordinator stops
  // posting into a closed form.
  core.Changed+=CoreChanged;timer.Tick+=(_,_)=>{RefreshPrinterHealth();UpdateStatus();try{manual.FlushTelemetry();}catch{}try{manual.FlushTimings();}catch{}CaptureAutomaticJobs();};timer.Start();FormClosed+=(_,_)=>{core.Changed-=CoreChanged;license?.Dispose();timer.Dispose();try{manual.FlushTimings();}catch{}picture.Image?.Dispose();tray.Dispose();};
  Disposed+=(_,_)=>{tray.Dispose();trayBrandIcon.Dispose();appBrandIcon.Dispose();if(submit==null)PrintWorker.Stop();};RefreshJobs();InitializeAutomaticPrinting(testPrinter!=null||testSubmit!=null);InitializeTransport(testPrinter!=null||testSubmit!=null);InitializeLabelLayout(testPrinter!=null||testSubmit!=null);InitializeOnboarding(testPrinter!=null||testSubmit!=null);}
 /// <summary>
 /// Refreshes are skipped while a range prints. Core events can arrive from another thread, so
 /// RefreshJobs is posted to the UI thread. If the handle is destroyed between the check and
 /// BeginInvoke, the InvalidOperationException is swallowed.
 /// </summary>
 void CoreChanged(){if(rangePrinting)return;if(!IsDisposed&&IsHandleCreated){try{BeginInvoke(new Action(RefreshJobs));}catch(InvalidOperationException){}}}
 /// <summary>
 /// The selected card's Id is captured before the list is cleared so the same card can be
 /// reselected after the rebuild.
 /// </summary>
 void RefreshJobs(){var selected=jobs.SelectedItems.Count>0?((Receipt)jobs.SelectedItems[0].Tag).Card.Id:null;jobs.BeginUpdate();
  jobs.Items.Clear();foreach(var r in core.Jobs()){var c=r.Card;var item=new ListViewItem(new[]{r.Received.ToLocalTime().ToString("HH:mm:ss"),c.Pvz?.Name??"ПВЗ не определён",c.Cell,ResultCaption(r)}){Tag=r};jobs.Items.Add(item);if(c.Id==selected)item.Selected=true;}
  // If the previously selected card is gone, the first row is selected, and selecting it fires
  // ShowReceipt.
  jobs.EndUpdate();if(jobs.SelectedItems.Count==0&&jobs.Items.Count>0)jobs.Items[0].Selected=true;
  UpdateStatus();FitHistoryAppearance();CaptureAutomaticJobs();}
 /// <summary>
 /// Captions are chosen in priority order: attention decision, blocked repeat, older event,
 /// ManualPrinter state, queue block reason, and finally the card kind. The first match wins.
 /// </summary>
 string ResultCaption(Receipt r){var attention=AttentionDecisionCaption(r.Card);if(attention!=null)return attention;
  if(r.Decision=="repeat")return r.Card.Synthetic?"Повтор товара — печать заблокирована":"Повтор ячейки в заданном интервале — печать заблокирована";
  if(r.Decision=="older")return"Позднее событие — проверка";
  var state=manual.Status(r.Card);
  // A submitted job that has a fallback note is reported as queued without QR.
  if(state=="Submitted")return manual.Fallback(r.Card)==null?"Задание передано в очередь":"Передано в очередь без QR";
  if(state=="Uncertain")return"Результат печати неизвестен";
  if(state=="Submitting")return"Отправляется принтеру";
  // Queue block reasons are looked up only for non-synthetic cards. Synthetic cards fall through
  // to the training-test caption.
  if(!r.Card.Synthetic&&core.Queue.Reason(r.Card) is{} block)return block;return IsManualCell(r.Card)?"Ручная ячейка":r.Card.Synthetic?"Учебный тест":r.Card.ObservationKind=="cell_changed"?"Новая ячейка — проверка":"Готово к проверке";}
 void UpdateStatus(){status.Text=(core.LastContact is{} contact?"Последняя связь: "+contact.ToLocalTime().ToString("HH:mm:ss"):"Ждём расширение. Нажмите «Связать с программой» в его настройках.")+"\nКарточек: "+core.Jobs().Length+". "+AutomaticCaption()+".";RefreshHeaderAppearance();}
 void ShowReceipt(Receipt r){try{
   // The label renders at the transport's dpi only in "tspl" mode, otherwise at 203. The previous
   // image is disposed only after the new one is assigned, so the PictureBox never shows a
   // disposed bitmap. The stopwatch covers rendering only.
   var sw=Stopwatch.StartNew();var shown=CardForPreview(r.Card);var preview=Labels.Preview(shown,currentTransport.Mode=="tspl"?currentTransport.Dpi:203);var old=picture.Image;picture.Image=preview;old?.Dispose();sw.Stop();
   var settings=shown.LabelSettings;
   detail.Text=ResultCaption(r)+"\n"+(IsManualCell(r.Card)?"Без кода товара · ":"Код: "+r.Card.Barcode+" · ")+(IsManualCell(r.Card)?"ручная печать ячейки":BarcodePolicy.HasProductBarcode(r.Card)?"штрихкод товара":"без QR: код не подтверждён как товарный")+$"\nЯчейка: {r.Card.Cell} · {settings.Width} × {settings.Height} мм · {settings.Rotation}°\nОт подготовки до получения: {r.DeliveryMs:F0} мс (включая ожидание связи)\nОтрисовка: {sw.Elapsed.TotalMilliseconds:F0} мс. Это не время печати."+manual.Performance(r.Card);
   // Any failure while building the preview or detail text is replaced by a fixed message. The job
   // itself is left untouched.
   var diagnostic=CardDiagnostic(r.Card,r.Decision);detail.Text+="\nПричина: "+diagnostic.Message+"\nЧто сделать: "+diagnostic.Action;var fallback=manual.Fallback(r.Card);if(fallback!=null)detail.Text+="\n"+fallback;UpdatePrintButton();
 }catch{detail.Text="Не удалось отобразить этикетку. Задание сохранено; печать отсутствует.";}}
 /// <summary>
 /// The printer choice is locked while anything is sending or the manual dialog is open, so the
 /// target cannot change under a running job.
 /// </summary>
 void UpdatePrintButton(){printer.Enabled=!printing&&!updating&&!rangePrinting&&!manualEntryOpen;UpdateRecoveryControls();UpdateTransportControls();UpdateLabelControls();automaticToggle.Enabled=!emergencyStopped&&!printing&&!updating&&!rangePrinting;rangeButton.Enabled=!emergencyStopped&&!printing&&!updating&&!manualEntryOpen&&!rangePrinting&&printer.SelectedItem!=null;var r=jobs.SelectedItems.Count>0?(Receipt)jobs.SelectedItems[0].Tag:null;
  // A test print needs a "ready" receipt that ManualPrinter has never seen (a null status) and no
  // known queue outcome. This prevents sending the same card twice.
  print.Enabled=!emergencyStopped&&!printing&&!updating&&r!=null&&r.Decision=="ready"&&printer.SelectedItem!=null&&manual.Status(r.Card)==null&&KnownQueueOutcome(r.Card)==null;
  reprint.Enabled=!emergencyStopped&&!printing&&!updating&&!rangePrinting&&!manualEntryOpen&&lastPrintedCard!=null&&printer.SelectedItem!=null;
  manualCellButton.Enabled=!emergencyStopped&&!printing&&!updating&&printer.SelectedItem!=null;RefreshSelectionAppearance();}
 /// <summary>
 /// manualEntryOpen is set before the modal dialog so that other actions are disabled while it is
 /// open. The timer and core events still run during the dialog, so after "Yes" the busy flags, the
 /// selected printer, the queue outcome and the card status are checked again. For example, if the
 /// printer was switched meanwhile, nothing is sent. The finally block always clears the flag and
 /// re-enables the controls.
 /// </summary>
 async Task PrintSelected(){if(emergencyStopped||printing||updating||rangePrinting||manualEntryOpen||jobs.SelectedItems.Count==0||printer.SelectedItem is not string target)return;var receipt=(Receipt)jobs.SelectedItems[0].Tag;if(receipt.Decision!="ready"||KnownQueueOutcome(receipt.Card)!=null)return;var card=receipt.Card;bool attached=BarcodePolicy.EffectiveSettings(CardForPreview(card)).Qr=="right";manualEntryOpen=true;UpdatePrintButton();try{if(MessageBox.Show($"Напечатать ОДНУ этикетку {card.Cell} на {target}?\n{(attached?"QR содержит сканированный штрихкод товара.":"Без QR: только ячейка и сайт.")}\nПроверьте выбранный товар. Режим автопечати не изменится.","Пробная печать",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;if(printing||updating||rangePrinting||emergencyStopped||target!=printer.SelectedItem?.ToString()||KnownQueueOutcome(card)!=null||manual.Status(card)!=null){ReportPrintError("Состояние задания или принтер изменились. Этикетка не отправлена.");return;}await SendOne(card,target);}catch(Exception ex){ReportPrintError("Ручная печать не выполнена: "+ex.Message);}finally{manualEntryOpen=false;UpdatePrintButton();CaptureAutomaticJobs();}}
 /// <summary>
 /// Continuations run asynchronously, so a caller awaiting the reply does not resume inline on the
 /// UI thread. The request is answered "unavailable" without a window handle or if posting fails,
 /// "busy" while any job runs, and "no_previous_label" unless the last card came from the same
 /// device. The JSON round-trip copies the card, so setting the new Id leaves lastPrintedCard
 /// unchanged. A reprint is sent only if the new Id has no status yet. A repeated request with the
 /// same Id therefore reports the existing status instead of printing again: "submitted" for
 /// Submitted, otherwise "uncertain".
 /// </summary>
 public Task<string> ReprintFromBrowser(string id,string device){var reply=new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);if(IsDisposed||!IsHandleCreated){reply.SetResult("unavailable");return reply.Task;}try{BeginInvoke(new Action(async()=>{try{if(printing||updating||rangePrinting||manualEntryOpen){reply.SetResult("busy");return;}if(lastPrintedCard==null||lastPrintedCard.Device!=device){reply.SetResult("no_previous_label");return;}var repeated=JsonSerializer.Deserialize<VirtualCard>(JsonSerializer.SerializeToUtf8Bytes(lastPrintedCard,StateStore.Json),StateStore.Json)!;repeated.Id=id;string? previous=manual.Status(repeated);if(previous==null){await ReprintLast(id);previous=manual.Status(repeated);}reply.SetResult(previous==null?"unavailable":previous=="Submitted"?"submitted":"uncertain");}catch{reply.TrySetResult("uncertain");}}));}catch{reply.TrySetResult("unavailable");}return reply.Task;}
}
