using System.Diagnostics;
using System.Text.Json;
using System.Security.Cryptography;
using QRCoder;
using ZXing;
using ZXing.Common;
using System.Drawing.Imaging;
using System.Windows.Forms;
namespace AllaZo;
public sealed partial class MainForm:Form
{

async Task ReprintLast(string commandId=null)
{
 // A reprint is silently skipped while any other print, update, range job or manual entry is
 // active, or when no label or printer is selected.
 if(emergencyStopped||printing||updating||rangePrinting||manualEntryOpen||lastPrintedCard==null||printer.SelectedItem is not string name)
  return;
 // A new command gets a new physical job id; the original print identity is still
 // preserved as SourceLabelId for audit.
 var copy=JsonSerializer.Deserialize<VirtualCard>(JsonSerializer.SerializeToUtf8Bytes(lastPrintedCard,StateStore.Json),StateStore.Json)!;
 // Repeated reprints keep pointing at the first label, not at the previous copy.
 copy.SourceLabelId=lastPrintedCard.SourceLabelId??lastPrintedCard.Id;
 // A caller-supplied commandId becomes the job id, so the same command maps to one durable print
 // identity.
 copy.Id=commandId??Guid.NewGuid().ToString();
 try{await SendOne(copy,name);}catch(Exception ex){ReportPrintError("Повтор не выполнен: "+ex.Message);}
}
void ReportPrintError(string message)
{if(printErrorTest!=null)printErrorTest(message);else MessageBox.Show(message);}
private bool DismissSupersededBeforeBegin(VirtualCard card)
{
// Before a physical print begins, an older operational note is not stock
// movement. Resolve it in the durable print log only; movement cards remain untouched.
string reason=core.NewerKnownPositionReason(card);
// A job with a durable manual record is past the point where it can be silently dropped.
if(reason==null||manual.Status(card)!=null)return false;
string state=core.Queue.State(card);
// Jobs that may already have reached the driver keep their outcome and are never rewritten as
// dismissed.
if(state=="submitting"||state=="submitted"||state=="uncertain")return false;
// An already dismissed job is not written again, but it still returns true so the caller stops.
if(state!="dismissed")core.Queue.Set(card,"dismissed",reason);
RecordJobDiagnostic(card,"job_superseded",null);
return true;
}
private void HoldChangedPrinterBeforeBegin(VirtualCard card)
{
string state=core.Queue.State(card);
// A state that already records a handoff or a dismissal is never downgraded to held.
if(state!="submitting"&&state!="submitted"&&state!="uncertain"&&state!="dismissed")
 core.Queue.Set(card,"held","Выбранный принтер изменился во время подготовки. Задание не передано принтеру.");
RecordJobDiagnostic(card,"waiting_printer",null);
}
async Task SendOne(VirtualCard card,string name,Func<bool> beforeSubmission=null)
{
 var timing=new PrintTiming();
 var total=Stopwatch.StartNew();
 double mark=0;
 double Ms(){double now=total.Elapsed.TotalMilliseconds,lap=now-mark;mark=now;return lap;}
 // Every path that can open a physical printer must be governed by the same
 // paid entitlement. A caller may not bypass the UI check.
 EnsureLicenseForPrint(card);
 if(printing)throw new InvalidOperationException("Уже выполняется отправка принтеру. Дождитесь завершения.");
 if(emergencyStopped)throw new InvalidOperationException("Печать остановлена после ошибки программы");
 // A newer stock movement, cancellation or refund for the same product makes
 // an old "Поставить" job obsolete. Remove it before any new-job guard can
 // classify it as a repeated print request.
 if(DismissSupersededBeforeBegin(card))return;
 if(KnownQueueOutcome(card)!=null)
  throw new InvalidOperationException("Журнал очереди уже содержит результат передачи. Повтор без проверки запрещён.");
 timing.AdmissionMs=Ms();
 // The generation is captured before any await so a printer change made during the checks can be
 // detected.
 long targetGeneration=printerTargetGeneration;
PrintTransport transport=TransportForPrinter(name);
 // Engine/transport selection is fully prepared before the machine is busy.
 timing.ProfileMs=Ms();
 printing=true;UpdatePrintButton();timing.BusyUiMs=Ms();
 try{
 card=CardForPrinter(card,name,true);timing.ProfileMs=(timing.ProfileMs??0)+Ms();
 string qrFallback;
 // Prepare the QR once. It is then shared by the Windows mirror and manual
 // recovery view: one visual print stream, never two independently rendered
 // QR codes that could print as visibly different centers.
 card=ManualPrinter.PrepareForPrint(card,transport.Mode=="tspl"?transport.Dpi:203,out qrFallback);
 timing.BarcodePreparationMs=Ms();
 var (health,reused)=await CurrentPrinterHealth(name);
 timing.PrinterCheckCached=reused;
 timing.PrinterCheckMs=Ms();
 // The user may change the selected printer while Windows responds to the
 // first spooler check. Apply that newer intent before any queue write.
 if(DismissSupersededBeforeBegin(card))return;
 // A changed generation counter or a different selected name means the printer target moved during
 // the await. The job is held rather than sent to a printer the user no longer intends.
 if(targetGeneration!=printerTargetGeneration||!string.Equals(name,printer.SelectedItem?.ToString(),StringComparison.OrdinalIgnoreCase))
 {
  timing.Result="held";
  HoldChangedPrinterBeforeBegin(card);
  return;
 }
 if(health.Unavailable)
 {
  timing.Result="held";
  core.Queue.Set(card,"held","Принтер недоступен: задание не отправлено. "+health.Text);
  RecordJobDiagnostic(card,"waiting_printer",null);
  if(automaticRequested)
   WaitForAutomaticPrinter(health.Text);
  ReportPrintError(health.Text+". Задание не отправлено. Проверьте подключение и выбранный принтер.");
  return;
 }
 // Returning here leaves no queue write. The job keeps whatever state it had before this call.
 if(beforeSubmission?.Invoke()==false)return;
 if(DismissSupersededBeforeBegin(card))return;
 // The target is checked again because the beforeSubmission callback and the supersede check run
 // after the health await.
 if(targetGeneration!=printerTargetGeneration||!string.Equals(name,printer.SelectedItem?.ToString(),StringComparison.OrdinalIgnoreCase))
 {
  timing.Result="held";
  HoldChangedPrinterBeforeBegin(card);
  return;
 }
 // The same identity may already have been submitted or may
 // be uncertain; refuse before Begin() can downgrade that outcome
 // back to newly submitting and make a previously printed label
 // printable again.
 if(KnownQueueOutcome(card)!=null)
  throw new InvalidOperationException("Товар уже имеет результат передачи или более новое событие. Старое задание не отправлено.");
// The license is checked a second time after the awaits. The permit is read only after that check
// and passed to the worker.
EnsureLicenseForPrint(card);var entitledPermit=license?.WorkerPermit;
timing.FinalAdmissionMs=Ms();
// Begin returns false when this identity already has a durable print record. That refusal is
// final: the job is not resent and automatic printing is blocked for a check.
if(!manual.Begin(card,name,transport.Dpi,qrFallback))
{
 if(automaticRequested)
  BlockAutomaticSafety("Повтор отправки заблокирован. Проверьте журнал.","needs_check");
 ReportPrintError("Это задание уже отправлялось. Повтор заблокирован; проверьте очередь принтера.");
 return;
}
timing.DurableBeginMs=Ms();
double? renderMs=null,driverMs=null;var preflightMs=total.Elapsed.TotalMilliseconds;
// The job is marked submitting only after Begin succeeds. Any later failure is therefore treated
// as possibly printed, never as not sent.
core.Queue.Set(card,"submitting","Отправляется принтеру");
RecordJobDiagnostic(card,"job_submitting",null);
// Both old and newer product/stock identities can be admitted concurrently.
// Re-check after the durable replay identity is established so an
// older movement cannot enter Windows behind a newer one.
string newerReason=core.NewerKnownPositionReason(card);
if(newerReason!=null)throw new InvalidOperationException(newerReason);
timing.QueuePersistMs=Ms();
try{
if(submit!=null)
{
 // Retain an existing test seam while preserving the old timing keys.
 var done=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
 // The submit delegate runs on a dedicated background STA thread, and its result or exception
 // reaches the caller through the completion source. The wait is capped at 30 seconds, and a
 // timeout lands in the catch below, which marks the job uncertain.
 var thread=new Thread(()=>{mark=total.ElapsedMilliseconds;timing.WorkerGateMs=0;try{submit(card,name);timing.WorkerMs=Ms();timing.RenderMs=0;timing.DriverMs=0;done.SetResult(true);}catch(Exception ex){done.SetException(ex);}});thread.IsBackground=true;thread.SetApartmentState(ApartmentState.STA);thread.Start();
 await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
}
else
{
 var worker=await PrintWorker.SendAsync(card,name,transport,null,entitledPermit);
 renderMs=worker.RenderMs;driverMs=worker.DriverMs;timing.WorkerGateMs=worker.GateMs;timing.WorkerStartMs=worker.StartMs;timing.WorkerExchangeMs=worker.ExchangeMs;timing.WorkerCold=worker.ColdStart;
}
timing.WorkerMs??=Ms();timing.RenderMs=renderMs;timing.DriverMs=driverMs;
timing.ToDriverAckMs=total.Elapsed.TotalMilliseconds;
// The one original submission signal: the driver returned without throwing.
RecordJobDiagnostic(card,"job_submitted",null);
manual.Complete(card,true,renderMs,driverMs,total.Elapsed.TotalMilliseconds,transport.Mode,preflightMs,false);timing.Result="submitted";
lastPrintedCard=card;lastPrintedPrinter=name;
// The physical handoff closed this serialized operation. The final queue
// write is not a printer call and follows Complete.
try{core.Queue.Set(card,"submitted",qrFallback??"Задание передано в очередь Windows");}catch{StopAfterStorageFailure();ReportPrintError("Задание передано в очередь, но журнал недоступен. Печать остановлена. Не повторяйте этикетку без проверки.");}
timing.ResultPersistenceMs=Ms();
}
catch(Exception ex)
{
 // WorkerMs may already be set if the driver returned and a later step threw; in that case the
 // earlier worker timing is kept.
 if(timing.WorkerMs==null)timing.WorkerMs=Ms();
timing.Result="uncertain";
InvalidatePrinterHealth();
string path=StartupLog.Write("background",ex,Path.Combine(core.DataRoot,"logs"));
if(automaticRequested)BlockAutomaticSafety("Результат отправки неизвестен. Проверьте принтер.","unknown_result");
// Clearing lastPrintedCard keeps ReprintLast from copying a label whose outcome is unknown.
lastPrintedCard=null;lastPrintedPrinter=null;manual.Complete(card,false,renderMs,driverMs,total.Elapsed.TotalMilliseconds,transport.Mode,preflightMs,true);
core.Queue.Set(card,"uncertain","Результат печати неизвестен; автоматического повтора нет");
RecordJobDiagnostic(card,"unknown_result",path);
ReportPrintError("Результат отправки неизвестен. Проверьте принтер и очередь Windows. Автоматического повтора нет.");
return;
}
 }
 catch(LicensePrintDeniedException ex)
 {
  // A license/secure-boundary denial is not a partial print. Leave the
  // verified identity visible so support can distinguish it from an errored
  // attempt, and do not trigger automatic retry.
  timing.Result="held";
  core.Queue.Set(card,"held","Подписка не подтверждена: печать не начата. Откройте настройки → Подписка и оплата.");
  RecordJobDiagnostic(card,"license_required",null);
  ReportPrintError(ex.Message);
  return;
 }catch(Exception ex)
 {
  // Other setup/delegated-handoff failures retain the stable identity for
  // audit. Automatic printing pauses immediately; manual repeats remain blocked.
  timing.Result=manual.Status(card)=="Submitting"||manual.Status(card)=="Uncertain"?"uncertain":manual.Status(card)=="Submitted"?"submitted":"held";
string path=StartupLog.Write("background",ex,Path.Combine(core.DataRoot,"logs"));
RecordJobDiagnostic(card,manual.Status(card)=="Submitting"?"unknown_result":"job_held",path);
if(automaticRequested)PauseAutomatic("Отправка остановлена: "+ex.Message);
// Only a job still in Submitting can have reached the driver. The guarded write never throws out
// of this handler, so the original error is still reported.
lastPrintedCard=null;lastPrintedPrinter=null;if(manual.Status(card)=="Submitting")
{
 InvalidatePrinterHealth();
 // A failure after the driver could have received bytes cannot prove
 // that nothing went to the printer. Preserve the blocked identity.
 try{manual.Complete(card,false,null,null,null,null,null,true);core.Queue.Set(card,"uncertain","Передача не подтверждена. Проверьте принтер.");}catch{}
}
else if(manual.Status(card)==null)try{core.Queue.Set(card,core.NewerKnownPositionReason(card)!=null?"dismissed":"held",core.NewerKnownPositionReason(card)??"Не отправлено: "+ex.Message);}catch{StopAfterStorageFailure();}
if(manual.Status(card)==null)core.Telemetry?.Record(LocalStage.For(card,"driver","error"));
ReportPrintError("Операция не завершена: "+ex.Message+"\nПовтор автоматически не запускается.");
return;
 }finally{printing=false;
var uiTiming=Stopwatch.StartNew();
// The timing caption replaces any earlier caption in the details pane, and only when the selected
// row is this card. The match uses both Device and Id.
if(!rangePrinting)RefreshJobs();UpdatePrintButton();timing.FinishUiMs=uiTiming.Elapsed.TotalMilliseconds;timing.OperationMs=total.Elapsed.TotalMilliseconds;manual.RecordTiming(card,timing);if(jobs.SelectedItems.Count>0&&jobs.SelectedItems[0].Tag is Receipt visibleCompleted&&visibleCompleted.Card.Device==card.Device&&visibleCompleted.Card.Id==card.Id){const string tail="\nПодробные замеры программы 0.9:";int previousTiming=detail.Text.IndexOf(tail,StringComparison.Ordinal);detail.Text=(previousTiming>=0?detail.Text[..previousTiming]:detail.Text)+timing.Caption();}}}
async Task CheckUpdate(bool interactive)
{
 // Never interrupt a range transaction, recovery, settings or modal manual entry.
if(updating||checkingUpdate||rangePrinting||manualEntryOpen||setupOpen||recoveryPrinting)return;checkingUpdate=true;update.Enabled=false;bool paused=false;try{var result=await Updates.Check();
 // The state is checked again after the network await, because a modal window or range job may
 // have opened meanwhile.
 if(manualEntryOpen||setupOpen||recoveryPrinting||rangePrinting||emergencyStopped)return;
 // The versions are compared with Version.Parse, so for example 1.10 counts as newer than 1.9.
 if(Version.Parse(result.Manifest.Version)<=Updates.Current){update.Text="Обновлений нет";if(interactive)MessageBox.Show("Установлена актуальная Программа печати версия "+Updates.Current);return;}
update.Text="Обновить до "+result.Manifest.Version;
// A background check is not permission to interrupt work. The verified
// update is staged for the next start.
if(!interactive){await Updates.StageAutomatic(result.Envelope);update.Text="Обновление готово — установится при запуске";return;}
 // A deliberate update still cannot preempt work that begins before confirmation.
 if(printing){MessageBox.Show("Дождитесь завершения отправки принтеру.");return;}
 if(MessageBox.Show("Установить версию "+result.Manifest.Version+"? На время перезапуска остановите сканирование. Настройки, код связи и журнал сохранятся. Новые задания расширение доставит после запуска.","Обновление программы",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
 updating=true;core.SetRuntimeStatus("updating");core.AutomaticPrinting=false;UpdatePrintButton();
 update.Text="Скачивание обновления…";
 string path=await Updates.Download(result.Envelope);
 // Quiesce immediately before replacing executable code. Any extension
 // command created while downloading waits and is drained after restart.
 core.Quiesce("updating");paused=true;manual.FlushTelemetry();Updates.Launch(path,AppContext.BaseDirectory);updating=false;exiting=true;Close();return;
}catch(Exception ex){if(paused)core.Resume();MessageBoxSafe(interactive,"Обновление не установлено: "+ex.Message+". Текущая версия продолжает работать.");update.Text="Проверить обновления";}finally{checkingUpdate=false;updating=false;update.Enabled=true;if(!IsDisposed)UpdatePrintButton();}
}
static void MessageBoxSafe(bool show,string text){if(show)MessageBox.Show(text);}
}
