using System;using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
namespace AllaZo;
public sealed partial class MainForm:Form{
 sealed partial class dk{
  internal void ajt(){
if(preview!=null){preview.Image?.Dispose();preview=null;}
paper=null;trial=null;enable=null;live=null;persistDraft=null;
foreach(Control c in body.Controls.Cast<Control>().ToArray()){body.Controls.Remove(c);c.Dispose();}
 steps.Text=$"Шаг {ajj.setupState.Step+1} из 3 · "+new[]{"Доступ","Расширение","Принтер и проба"}[ajj.setupState.Step];
 if(ajj.setupState.Step==0){ajn("",76);ajo("Подключить через личный кабинет",()=>{}).Click+=ConnectAccountClicked;ajo("Моя подписка и дополнительные способы",ShowSubscription);ajn("",80);ajn("",65);}
	else if(ajj.setupState.Step==1){ajn("",80);ajo("Открыть скачивание и инструкцию",ajj.OpenSetupMarketplace);ajn("",76);ajo("Дополнительно: скопировать старый код связи",ajj.CopyPairToken);}
else{
 var editor=new LabelEditor{owner=this};
 ajn("",76);
 editor.choose=new AppearanceCombo{DropDownStyle=ComboBoxStyle.DropDownList,Width=650,Height=44};
 foreach(var item in ajj.printer.Items)editor.choose.Items.Add(item);editor.choose.SelectedItem=ajj.printer.SelectedItem;editor.changing=false;
 editor.choose.SelectedIndexChanged+=editor.PrinterChanged;
 body.Controls.Add(editor.choose);
 ajo("Обновить список и проверить принтер",RefreshPrinters);
 ajo("Скачать драйвер Xprinter",ajj.OpenDrivers);
 var row=new FlowLayoutPanel{Width=650,Height=54};editor.width=new ScrollSafeNumber{Minimum=30,Maximum=100,Value=ajj.labelWidth.Value,Width=95};editor.height=new ScrollSafeNumber{Minimum=20,Maximum=100,Value=ajj.labelHeight.Value,Width=95};
 row.Controls.Add(new Label{Text="Ширина, мм",AutoSize=true,Margin=new Padding(0,8,8,0)});row.Controls.Add(editor.width);
 row.Controls.Add(new Label{Text="Высота, мм",AutoSize=true,Margin=new Padding(18,8,8,0)});row.Controls.Add(editor.height);
 body.Controls.Add(new LabelSizeSelector(editor.width,editor.height){Width=650,Height=44});body.Controls.Add(row);
 editor.qr=new AppearanceCheck{Text="Печатать QR-код справа",Checked=ajj.labelQr.Checked,Width=650,Height=44};body.Controls.Add(editor.qr);
 preview=new PictureBox{Width=550,Height=145,SizeMode=PictureBoxSizeMode.Zoom};body.Controls.Add(preview);
 editor.width.ValueChanged+=editor.WidthChanged;editor.height.ValueChanged+=editor.HeightChanged;editor.qr.CheckedChanged+=editor.QrChanged;
 editor.RenderPreview();
 persistDraft=editor.Persist;
 ajo("Сохранить параметры этикетки",SaveDraft);
 trial=ajo("Напечатать пробную этикетку",()=>{});trial.Click+=PrintTrialClicked;
 paper=new AppearanceCheck{Text="Пробная этикетка вышла: размер и размещение правильные",Checked=ajj.setupState.PaperConfirmed,Width=650,Height=50};
 paper.CheckedChanged+=PaperConfirmedChanged;body.Controls.Add(paper);
 ajo("После сверки бумаги — отдельная новая проба",StartNewTrial);
 enable=ajo("Включить автопечать и завершить",EnableAutomatic);
MainForm.StyleButton(enable,true);}
live=new Label{Width=650,Height=100,AutoSize=true,MaximumSize=new Size(650,0),ForeColor=MainForm.Teal,Margin=new Padding(0,12,0,18)};body.Controls.Add(live);body.Controls.SetChildIndex(live,0);ajl();ajq();
  }
  internal async void ConnectAccountClicked(object a,EventArgs b){
if(busy||ajj.license==null)return;busy=true;ajq();try{string u=await ajj.license.BeginAccountLinkAsync();OpenUrl(u);}catch{MessageBox.Show(dialog,"Не удалось открыть подключение. Проверьте интернет и попробуйте ещё раз.");}finally{busy=false;ajq();}
  }
  internal void ShowSubscription(){ajj.ShowLicenseDialogOwned(dialog);}
  internal void RefreshPrinters(){ajr();string current=ajj.printer.SelectedItem?.ToString();var available=PrinterPolicy.Filter(PrinterSettings.InstalledPrinters.Cast<string>());ajj.printer.Items.Clear();ajj.printer.Items.AddRange(available);ajj.printer.SelectedIndex=PrinterPolicy.Select(available,current);ajj.InvalidatePrinterHealth();ajj.RefreshPrinterHealth();ajt();}
  internal void SaveDraft(){persistDraft();}
  internal async void PrintTrialClicked(object a,EventArgs b){
if(busy||!ajj.SetupReprintQueueReady())return;string p=ajj.printer.SelectedItem as string;if(p==null)return;var profile=ajj.SetupProfile();if(profile==null)return;if(MessageBox.Show(dialog,"Напечатать ОДНУ пробную этикетку на "+p+"?","Проверка",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;busy=true;ajq();try{var card=ajj.SetupTrial();ajj.setupState.TrialId=card.Id;ajj.setupState.TrialProfile=profile;ajj.setupState.PaperConfirmed=false;ajj.PersistSetupState();if(!ajj.core.Jobs().Any(r=>r.Card.Id==card.Id)&&ajj.core.Accept(card,false)!="accepted")throw new InvalidOperationException();await ajj.SendOne(card,p,null);}catch{MessageBox.Show(dialog,"Проба не завершена. Проверьте причину ниже. Если передача драйверу не начиналась, можно исправить причину и повторить эту пробу.");}finally{busy=false;ajq();}
  }
  internal void PaperConfirmedChanged(object a,EventArgs b){ajj.setupState.PaperConfirmed=paper.Checked;ajj.PersistSetupState();ajq();}
  internal void StartNewTrial(){if(ajj.setupState.TrialId==null)return;if(MessageBox.Show(dialog,"Сначала проверьте бумагу и очередь Windows. Прежняя этикетка могла быть отправлена и может выйти позже. Создать отдельную НОВУЮ пробу?","Новая проба после сверки",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;ajj.setupState.ResetTrial();ajj.PersistSetupState();ajt();}
  internal void EnableAutomatic(){ajq();if(ajp().Count>0)return;ajj.SetAutomaticPrinting(true,true);if(ajj.automaticRequested&&!ajj.automaticSafetyPaused)ajs();}
  internal void akc(object a,EventArgs b){try{ajr();ajj.setupState.Step--;ajj.PersistSetupState();ajt();}catch{MessageBox.Show(dialog,"Не удалось сохранить параметры. Выберите принтер и проверьте свободное место.");}}
  internal void akd(object a,EventArgs b){try{ajr();ajj.PersistSetupState();dialog.Close();}catch{MessageBox.Show(dialog,"Не удалось сохранить параметры. Выберите принтер и проверьте свободное место.");}}
  internal void ake(object a,EventArgs b){try{if(busy)return;if(ajj.setupState.Step<2){ajj.setupState.Step++;ajj.PersistSetupState();ajt();}else{ajs();}}catch{MessageBox.Show(dialog,"Не удалось сохранить настройку. Проверьте выбранный принтер и свободное место. Данные не удалены.");}}
  internal void akf(object a,EventArgs b){try{ajq();}catch{timer.Stop();next.Enabled=false;MessageBox.Show(dialog,"Не удалось сохранить состояние настройки. Проверьте диск и подготовьте отчёт поддержки.");}}
  internal void akg(object a,FormClosingEventArgs e){
if(busy){e.Cancel=true;return;}
try{if(dirty){var r=MessageBox.Show(dialog,"Сохранить изменённые параметры этикетки перед закрытием?","Параметры этикетки",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question);if(r==DialogResult.Cancel){e.Cancel=true;return;}if(r==DialogResult.Yes)ajr();else{dirty=false;ajj.LoadLabelLayout();}}ajj.PersistSetupState();}catch{e.Cancel=true;MessageBox.Show(dialog,"Не удалось сохранить настройку. Проверьте выбранный принтер и свободное место.");}
  }
 }
 sealed class LabelEditor{public bool changing;public AppearanceCombo choose;public ScrollSafeNumber width;public ScrollSafeNumber height;public AppearanceCheck qr;public dk owner;
  internal void PrinterChanged(object a,EventArgs b){if(changing)return;if(choose.SelectedItem is string n){try{owner.ajr();owner.ajj.printer.SelectedItem=n;owner.ajj.setupState.ResetTrial();owner.ajj.PersistSetupState();owner.ajt();}catch{MessageBox.Show(owner.dialog,"Не удалось сохранить прежние параметры. Выбор принтера не изменён.");changing=true;choose.SelectedItem=owner.ajj.printer.SelectedItem;changing=false;}}}
  internal LabelSettings DraftSettings(){var settings=owner.ajj.DraftLabel();settings.Width=(int)width.Value;settings.Height=(int)height.Value;settings.Qr=qr.Checked?"right":"none";return settings;}
  internal void RenderPreview(){var bitmap=Labels.Preview(MainForm.CreateLabelProbe(DraftSettings()),203);var old=owner.preview.Image;owner.preview.Image=bitmap;old?.Dispose();}
  internal void MarkChanged(){owner.dirty=true;RenderPreview();owner.ajq();}
  internal void WidthChanged(object a,EventArgs b){MarkChanged();}
  internal void HeightChanged(object a,EventArgs b){MarkChanged();}
  internal void QrChanged(object a,EventArgs b){MarkChanged();}
  internal void Persist(){string name=owner.ajj.printer.SelectedItem as string;if(name==null||owner.ajj.labelPreferences==null||owner.ajj.labelBroken)throw new InvalidOperationException("Выберите принтер и проверьте настройки");owner.ajj.labelPreferences.Save(name,DraftSettings());owner.ajj.LoadLabelLayout();owner.dirty=false;owner.ajj.setupState.ResetTrial();owner.ajj.PersistSetupState();owner.ajq();}
 }
 sealed class dn{public VirtualCard card;
  internal bool aks(Receipt r){return r.Card.Id==card.Id;}
 }
 sealed class dq{
public ComboBox list;public RangeItem[] items;public Form d;public RangeOperation op;public MainForm akv;
 internal void Resolve(bool again){if(list.SelectedIndex<0)return;var item=items[list.SelectedIndex];if(item.State!="uncertain")return;
 if(again){if(MessageBox.Show(d,$"Разрешить повтор номера {item.Card.Cell}?\nПодтвердите: бумага НЕ вышла и в очереди Windows задания больше НЕТ. Иначе получится дубль.","Ручное решение после сверки",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;var old=item.Card;item.Card=MainForm.CreateManualCell(old.Cell,old.Device,op.Settings);item.Card.SourceLabelId=old.Id;item.State="planned";}else item.State="skipped";
 akv.RangeJournal().Save(op);list.Items[list.SelectedIndex]=item.Card.Cell+(again?" — повтор разрешён":" — пропущен после сверки");
 if(items.All(x=>x.State!="uncertain")){d.DialogResult=DialogResult.OK;d.Close();}}
 internal void akx(object a,EventArgs b){Resolve(false);}
 internal void aky(object a,EventArgs b){Resolve(true);}
 internal void akz(object a,EventArgs b){d.Close();}}
 sealed partial class RangeDialog{
public Label summary;public NumericUpDown start,count;public Button go;public bool running;public Label state;public RangeOperation selectedOperation;
public ComboBox recovery;public RangeOperation[] unfinished;public Button abandon;public Label info;public Form dialog;public bool stop;public Button close;
public RangeOperation[] allOperations;public LabelSettings settings;public MainForm.dr owner;
public Func<bool> ald;public RangeDialog(){}
internal void ale(){try{summary.Text=$"Ячейки {start.Value}–{MainForm.RangeEnd((int)start.Value,(int)count.Value)} · {count.Value} этикеток";go.Enabled=!running;}catch(ArgumentException e){summary.Text="Проверьте диапазон";state.Text=e.Message;go.Enabled=false;}}
internal void alf(object a,EventArgs b){ale();}internal void alg(object a,EventArgs b){ale();}
internal void alh(object a,EventArgs b){selectedOperation=recovery.SelectedIndex>0?unfinished[recovery.SelectedIndex-1]:null;abandon.Enabled=selectedOperation!=null;start.Enabled=count.Enabled=selectedOperation==null;if(selectedOperation!=null){start.Value=selectedOperation.Start;count.Value=selectedOperation.Count;state.Text=$"Сохранённый диапазон: {selectedOperation.Submitted} передано. Неизвестные номера потребуют сверки.";go.Text="Продолжить после сверки";info.Text=$"{selectedOperation.Printer} · {selectedOperation.Settings.Width} × {selectedOperation.Settings.Height} мм · без QR";}else{state.Text="";go.Text="Напечатать диапазон";info.Text=$"{owner.name} · {settings.Width} × {settings.Height} мм · без QR";}ale();}
internal void ali(object a,EventArgs b){if(running||selectedOperation==null)return;if(MessageBox.Show(dialog,"Завершить этот диапазон БЕЗ отправки оставшихся этикеток?\nУже переданные задания и неизвестные результаты останутся в журнале печати. Остаток этого диапазона больше не будет предлагаться.","Не печатать остаток",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;foreach(var i in selectedOperation.Items.Where(x=>x.State!="submitted"))i.State="skipped";selectedOperation.State="complete";owner.form.RangeJournal().Save(selectedOperation);owner.form.RangeJournal().Compact();dialog.Close();}
internal void alj(object a,EventArgs b){if(running){stop=true;close.Enabled=false;state.Text="Останавливаем после текущей этикетки…";}else dialog.Close();}
internal void alk(object a,FormClosingEventArgs e){if(running){stop=true;e.Cancel=true;close.Enabled=false;state.Text="Останавливаем после текущей этикетки…";}}
internal bool alm(){return stop;}
}
 sealed class dr{public string name;public MainForm form;
  internal bool alb(RangeOperation x){return x.Printer==name;}
 }}
