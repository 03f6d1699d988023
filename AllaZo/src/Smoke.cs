/*
 * Runs an end-to-end self-check of the app in a scratch folder, and separately exports a support
 * archive chosen by the user. Run builds test cards and passes them through the Coordinator and
 * its StateStore, the barcode and printer policies, the preference stores, ManualPrinter, the
 * MainForm and a TelemetryStore. Each step calls a local check that throws on the first false
 * condition. Several steps reopen a Coordinator or ManualPrinter on a folder that an earlier step
 * wrote, to prove state survives a restart, so the order of steps matters. StandaloneSupport asks
 * for a zip path and writes journal status and logs into it.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;
using QRCoder;
using ZXing;
namespace AllaZo;
/// <summary>
/// Smoke test harness: Run either finishes and writes result.json, or stops at the first failed
/// check with an exception.
/// </summary>
static class Smoke
{
    /// <summary>
    /// Creates root if it is missing and gives each scenario its own subfolder, except "data",
    /// which several Coordinators share on purpose.
    /// </summary>
    public static void Run(string root)
    {
        // Each call gets fresh Id and Device GUIDs, so two cards share a device only when one is
        // copied or its Device is assigned; the fixed product_barcode kind and
        // request_and_response source make the card count as a product barcode below.
        VirtualCard Card() => new() { Id=Guid.NewGuid().ToString(), Device=Guid.NewGuid().ToString(), ItemHash=new string('a', 64), Cell="325-11", Barcode="ii16990684387",
            PreparedAt=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ObservedAt=DateTimeOffset.UtcNow, CodeKind="product_barcode", BarcodeSource="request_and_response" };
        // Pumps the WinForms message loop for up to 10 seconds so form-bound async work can finish
        // on the UI thread; after that, GetResult rethrows the task's failure or blocks while the
        // task is still running.
        void Wait(Task task) { var until=DateTime.UtcNow.AddSeconds(10); while(!task.IsCompleted && DateTime.UtcNow<until){Application.DoEvents(); Thread.Sleep(5);} task.GetAwaiter().GetResult(); }
        // The failure message holds the count of checks passed before it, so failing the fifth
        // check reports "Check 4".
        Directory.CreateDirectory(root); int checks=0; void check(bool ok){if(!ok)throw new Exception("Check "+checks); checks++;}
        int submissions=0;
        // Barcode rendering and encoding checks run first and use no stored state.
        BarcodeChecks(root,check);
        var coordinator=new Coordinator(new StateStore(Path.Combine(root,"data")));
        var first=Card(); check(coordinator.Accept(first,false)=="accepted"); check(coordinator.Accept(first,false)=="duplicate"); check(coordinator.Jobs().Length==1);
        // The same card with a different cell is a conflict; the cell is reset so later uses of
        // first match the stored copy again.
        first.Cell="1-1"; check(coordinator.Accept(first,false)=="conflict"); first.Cell="325-11";
        var bad=Card(); bad.LabelSettings.Width=0; check(coordinator.Accept(bad,false)=="rejected");
        var narrow=Card(); narrow.Cell="912"; narrow.LabelSettings=new() { Width=30,Height=20,Rotation=180,Qr="none" }; check(coordinator.Accept(narrow,false)=="accepted");
        // A fresh Coordinator on the same folder must see both accepted jobs and must still detect
        // first as a duplicate.
        var restarted=new Coordinator(new StateStore(Path.Combine(root,"data"))); check(restarted.Jobs().Length==2); check(restarted.Accept(first,false)=="duplicate");
        // The stored state file must not contain the barcode as readable UTF-8 text.
        check(!Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(root,"data/virtual.dpapi"))).Contains(first.Barcode));
        foreach(var receipt in restarted.Jobs()) using(var preview=Labels.Preview(receipt.Card,203))
        {preview.Save(Path.Combine(root,receipt.Card.Cell+".png"));check(preview.Width>0);}
        // Product-barcode rules: a digit-and-hyphen code qualifies and puts the QR on the right;
        // only the request_and_response source qualifies, and null does not; a space in the value
        // disqualifies it; an other_code kind never qualifies and gets no QR.
        var product=Card(); product.Barcode="61305972-0133-1";
        check(BarcodePolicy.HasProductBarcode(product));
        check(BarcodePolicy.EffectiveSettings(product).Qr=="right");
        product.BarcodeSource="request_only"; check(!BarcodePolicy.HasProductBarcode(product));
        product.BarcodeSource="response_only"; check(!BarcodePolicy.HasProductBarcode(product));
        product.BarcodeSource="request_and_response";
        product.Barcode="00Ab-%101%-Z"; check(BarcodePolicy.HasProductBarcode(product));
        product.Barcode="a b"; check(!BarcodePolicy.HasProductBarcode(product));
        var other=Card(); other.Barcode="93674597-0020-1"; other.CodeKind="other_code";
        check(!BarcodePolicy.HasProductBarcode(other));
        check(BarcodePolicy.EffectiveSettings(other).Qr=="none");
        check(BarcodePolicy.HasProductBarcode(first));
        var unknownSource=Card(); unknownSource.BarcodeSource=null;
        check(!BarcodePolicy.HasProductBarcode(unknownSource));
        // Names IsXprinter must accept: with or without the brand prefix, any letter case, a copy
        // suffix, and UNC share paths.
        string[] supportedPrinters={
            "Xprinter XP-370B",
            "Xprinter XP-365B",
            "Xprinter XP-420B",
            "Xprinter XP-235B",
            "XP-365B",
            "XP-DT425B",
            "XP-TT426B",
            "XP-4T",
            "XP-420B (копия 1)",
            "xprinter XP-80C",
            @"\\server\XP-365B",
            @"\\server\Xprinter XP-420B"
        };
        foreach(var name in supportedPrinters){
            check(PrinterPolicy.IsXprinter(name));
        }
        // Lookalike names must fail: other brands, a wrong prefix or suffix, an empty name, and a
        // trailing newline.
        foreach(var name in new[]{"Microsoft Print to PDF","EPSON XP-420","Brother DCP-7055","AnyDesk Printer","Xprinter PDF","NotXprinter XP-370B","XP-370B-fake","","XP-370B\n"}){
            check(!PrinterPolicy.IsXprinter(name));
        }
        // Two of four survive, which means the PDF printer and the lowercase repeat of XP-420B are
        // both dropped.
        var visible=PrinterPolicy.Filter(new[]{"XP-420B","XP-365B","Microsoft Print to PDF","xp-420b"});
        check(visible.Length==2);
        // With no saved name, Select gives -1 unless there is one candidate (index 0); a saved
        // name matches regardless of case; an unknown one gives -1.
        check(PrinterPolicy.Select(visible,null)==-1);
        check(PrinterPolicy.Select(visible,"xp-420b")>=0);
        check(PrinterPolicy.Select(visible,"XP-370B")==-1);
        check(PrinterPolicy.Select(new[]{"XP-365B"},null)==0);
        // Other label-printer brands must pass the support filter. Their printer, transport and
        // label preferences must round-trip through fresh instances, and the transport must
        // default to windows mode. The same preference folders are reused on each pass, so every
        // Save overwrites the previous printer.
        string[] barcodePrinters={"TSC TE200","Zebra ZD220","Godex G500","Brother QL-800","EPSON TM-C3500",@"\\server\TSC TE200"};
        foreach(var name in barcodePrinters){
            check(PrinterPolicy.IsSupportedPrinter(name));
            check(PrinterPolicy.Filter(new[]{name}).Length==1);
            var otherPrinterPrefs=new PrinterPreferences(Path.Combine(root,"other-printer"));
            otherPrinterPrefs.Save(name);
            check(new PrinterPreferences(Path.Combine(root,"other-printer")).Load()==name);
            var otherTransports=new TransportPreferences(Path.Combine(root,"other-transport"));
            check(otherTransports.Load(name).Mode=="windows");
            otherTransports.Save(name,new("windows",203,2,0));
            check(new TransportPreferences(Path.Combine(root,"other-transport")).Load(name).Mode=="windows");
            var otherLabels=new LabelPreferences(Path.Combine(root,"other-label"));
            otherLabels.Save(name,new());
            check(new LabelPreferences(Path.Combine(root,"other-label")).Load(name)!=null);
            var badTransportCard=Card();
            check(new ManualPrinter(Path.Combine(root,Guid.NewGuid().ToString())).Begin(badTransportCard,name,203,null));
        }
        // Virtual printers, fax, an empty name and a name with a newline are all unsupported.
        foreach(var name in new[]{"Microsoft Print to PDF","AnyDesk Printer","Fax","XPS Document Writer","","bad\nname"}){
            check(!PrinterPolicy.IsSupportedPrinter(name));
        }
        var namePrefs=new PrinterPreferences(Path.Combine(root,"printer-prefs"));
        namePrefs.Save("Xprinter XP-365B");
        check(new PrinterPreferences(Path.Combine(root,"printer-prefs")).Load()=="Xprinter XP-365B");
        // For each supported family name, a successful Complete moves the card to Submitted.
        var family=new ManualPrinter(Path.Combine(root,"family-test"));
        foreach(var name in new[]{"Xprinter XP-365B","XP-420B"}){
            var familyCard=Card();
            check(family.Begin(familyCard,name,203,null));
            family.Complete(familyCard,true,null,null,null,null,null);
            check(family.Status(familyCard)=="Submitted");
        }
        // An unsupported printer makes Begin throw InvalidOperationException instead of returning
        // false.
        bool blocked=false;
        try{family.Begin(Card(),"Microsoft Print to PDF",203,null);}catch(InvalidOperationException){blocked=true;}
        check(blocked);
        // A second Begin for the same card is refused. Reopening the folder shows the begun but
        // uncompleted job as Uncertain and still refuses it.
        var manual=new ManualPrinter(Path.Combine(root,"manual-state"));
        check(manual.Begin(first,"Xprinter XP-370B",203,null));
        check(!manual.Begin(first,"Xprinter XP-370B",203,null));
        var reopened=new ManualPrinter(Path.Combine(root,"manual-state"));
        check(reopened.Status(first)=="Uncertain");
        check(!reopened.Begin(first,"Xprinter XP-370B",203,null));
        using(var otherCodeImage=Labels.Preview(other,203))otherCodeImage.Save(Path.Combine(root,"other-code-no-qr.png"));
        // The JSON round trip gives an independent copy, so editing it leaves first unchanged.
        var duplicateCard=JsonSerializer.Deserialize<VirtualCard>(JsonSerializer.Serialize(first,StateStore.Json),StateStore.Json)!;
        // Observed one second later with the same cell, the copy is accepted as a repeat;
        // Jobs()[0] is the job just added.
        duplicateCard.Id=Guid.NewGuid().ToString(); duplicateCard.ObservedAt=first.ObservedAt.AddSeconds(1);
        check(restarted.Accept(duplicateCard,false)=="accepted"); check(restarted.Jobs()[0].Decision=="repeat");
        var newerCell=JsonSerializer.Deserialize<VirtualCard>(JsonSerializer.Serialize(duplicateCard,StateStore.Json),StateStore.Json)!;
        // A new cell at +2s counts as ready, and a move back to the old cell at +3s is ready
        // again.
        newerCell.Id=Guid.NewGuid().ToString(); newerCell.Cell="1-2"; newerCell.ObservedAt=first.ObservedAt.AddSeconds(2);
        check(restarted.Accept(newerCell,false)=="accepted"); check(restarted.Jobs()[0].Decision=="ready");
        var firstOfLongRun=JsonSerializer.Deserialize<VirtualCard>(JsonSerializer.Serialize(duplicateCard,StateStore.Json),StateStore.Json)!;
        firstOfLongRun.Id=Guid.NewGuid().ToString(); firstOfLongRun.ObservedAt=first.ObservedAt.AddSeconds(3);
        check(restarted.Accept(firstOfLongRun,false)=="accepted"); check(restarted.Jobs()[0].Decision=="ready");
        // older is the same object as duplicateCard, not a copy: only the Id changes, so its +1s
        // time is behind the latest +3s and the decision is older.
        var older=duplicateCard;
        older.Id=Guid.NewGuid().ToString(); check(restarted.Accept(older,false)=="accepted"); check(restarted.Jobs()[0].Decision=="older");
        // After a reopen, the same card at +4s is a repeat, so the latest observation per device
        // is persisted.
        var runningRestart=new Coordinator(new StateStore(Path.Combine(root,"data")));
        older.Id=Guid.NewGuid().ToString(); older.ObservedAt=first.ObservedAt.AddSeconds(4);
        check(runningRestart.Accept(older,false)=="accepted"); check(runningRestart.Jobs()[0].Decision=="repeat");
        // Sends 21 distinct item hashes from one device at increasing times; the latest-state map
        // must then hold exactly 20 entries, and re-sending the hash of index 0 at +30s must be
        // ready.
        var bounded=new Coordinator(new StateStore(Path.Combine(root,"bounded")));
        var template=Card();
        for(var index=0;index<21;index++){
            var next=Card(); next.Device=template.Device; next.ItemHash=index.ToString("x64"); next.ObservedAt=template.ObservedAt.AddSeconds(index);
            check(bounded.Accept(next,false)=="accepted");
        }
        check(bounded.State.Latest.Count==20);
        var refreshed=Card(); refreshed.Device=template.Device; refreshed.ItemHash=0.ToString("x64"); refreshed.ObservedAt=template.ObservedAt.AddSeconds(30);
        check(bounded.Accept(refreshed,false)=="accepted");
        check(bounded.Jobs()[0].Decision=="ready");
        // Renders the main window while it is invisible and absent from the taskbar, then saves a
        // screenshot.
        using(var form=new MainForm(restarted,new ManualPrinter(Path.Combine(root,"print-test")),null,null)){
            form.ShowInTaskbar=false; form.Opacity=0; form.Show(); Application.DoEvents();
            using var bitmap=new Bitmap(form.Width,form.Height); form.DrawToBitmap(bitmap,new(0,0,bitmap.Width,bitmap.Height));
            bitmap.Save(Path.Combine(root,"window.png")); form.Close();
        }
        var hotkeyCard=Card(); submissions=0;
        // The submit callback counts submissions. The private printer combo and SendOne are
        // reached by reflection, so renaming either member breaks this step.
        using(var form=new MainForm(restarted,new ManualPrinter(Path.Combine(root,"hotkey-test")),(_,job)=>Interlocked.Increment(ref submissions),null)){
            form.ShowInTaskbar=false; form.Opacity=0; form.Show(); Application.DoEvents();
            var combo=(ComboBox)typeof(MainForm).GetField("printer",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic)!.GetValue(form)!;
            combo.Items.Clear(); combo.Items.Add("Xprinter XP-370B"); combo.SelectedIndex=0;
            Wait(((Task)typeof(MainForm).GetMethod("SendOne",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic)!.Invoke(form,[hotkeyCard,"Xprinter XP-370B",null])!));
            check(submissions==1);
            var reprintId=Guid.NewGuid().ToString();
            // Reprint requests are keyed by their id: the first one submits, the same id again
            // reports submitted without a second submission, and an unknown device returns
            // no_previous_label.
            var repeat=form.ReprintFromBrowser(reprintId,hotkeyCard.Device);
            Wait(repeat);
            check(repeat.Result=="submitted");
            check(submissions==2);
            repeat=form.ReprintFromBrowser(reprintId,hotkeyCard.Device);
            Wait(repeat);
            check(repeat.Result=="submitted");
            check(submissions==2);
            repeat=form.ReprintFromBrowser(Guid.NewGuid().ToString(),Guid.NewGuid().ToString());
            Wait(repeat);
            check(repeat.Result=="no_previous_label");
            check(submissions==2);
            form.Close();
        }
        // The rendered stage must be reported once per device. A new store on the same folder sees
        // the same entry, acknowledging it under another device has no effect, and acknowledging
        // it through Poll removes it, which the later polls rely on.
        var stageDir=Path.Combine(root,"stage-test");
        var stageStore=new TelemetryStore(stageDir);
        stageStore.Render(first);
        var rendered=stageStore.Poll(first.Device,[]);
        check(rendered.Length==1);
        check(rendered[0].Result=="rendered" &&
              rendered[0].RenderMs is >=0);
        var labelId=rendered[0].Id;
        check(new TelemetryStore(stageDir).Poll(first.Device,[])[0].Id==labelId);
        check(stageStore.Poll(Guid.NewGuid().ToString(),new[]{labelId}).Length==0);
        check(stageStore.Poll(first.Device,[]).Length==1);
        check(stageStore.Poll(first.Device,[labelId]).Length==0);
        // Record must still return true for an entry that was already acknowledged.
        check(stageStore.Record(rendered[0]));
        check(stageStore.Poll(first.Device,[]).Length==0);
        // With a telemetry store attached, Complete must produce one submitted entry carrying the
        // given render and driver times and the card Id as its source label.
        var measured=new ManualPrinter(Path.Combine(root,"measured-test"),stageStore);
        check(measured.Begin(first,"Xprinter XP-370B",203,null));
        measured.Complete(first,true,1.25,15.5,18,null,null);
        var submitted=stageStore.Poll(first.Device,[]).Single();
        check(submitted.Result=="submitted" && submitted.RenderMs==1.25 &&
              submitted.DriverMs==15.5);
        check(submitted.SourceLabelId==first.Id);
        stageStore.Poll(first.Device,[submitted.Id]);
        // Reopening the printer state must not re-emit an entry that was already acknowledged.
        var persisting=new ManualPrinter(Path.Combine(root,"measured-test"),stageStore);
        check(stageStore.Poll(first.Device,[]).Length==0);
        // Simulates a crash by calling Begin without Complete; a new ManualPrinter on the folder
        // reports the job as uncertain with no driver time.
        var recoveryCard=Card();
        var persistingPath=Path.Combine(root,"stage-recovery");
        var crashed=new ManualPrinter(persistingPath,stageStore);
        check(crashed.Begin(recoveryCard,"Xprinter XP-370B",203,null));
        var recovered=new ManualPrinter(persistingPath,stageStore);
        var uncertain=stageStore.Poll(recoveryCard.Device,[]).Single();
        check(uncertain.Result=="uncertain");
        check(uncertain.DriverMs is null);
        // Reached only when every check passed, because a failed check throws earlier.
        File.WriteAllText(Path.Combine(root,"result.json"),JsonSerializer.Serialize(new{ok=true,checks,leftover=false}));
    }
    /// <summary>
    /// Each sample is rendered, decoded back with ZXing and must read as CODE_128 with the exact
    /// text, leading and trailing spaces included; its TSPL output for 3 copies must end with the
    /// PRINT command.
    /// </summary>
    static void BarcodeChecks(string root,Action<bool> check){
        var sizes=new[]{
            new{Value="ii0001234567",Width=40,Height=30,Dpi=203,Rotation=0},
            new{Value="00012345",Width=30,Height=20,Dpi=203,Rotation=0},
            new{Value="00Ab-1234",Width=40,Height=30,Dpi=300,Rotation=180},
            new{Value=" 0012a ",Width=40,Height=30,Dpi=203,Rotation=0}};
        foreach(var s in sizes){
            var settings=new LabelSettings(){Width=s.Width,Height=s.Height,Rotation=s.Rotation};
            var job=new BarcodePrintJob(s.Value,settings,3);
            using var image=job.Render(s.Dpi);
            // Packs pixels row by row as R,G,B bytes, the layout RGB24 expects; in a 100-wide
            // image, pixel (2,1) starts at (1*100+2)*3=306.
            var pixels=new byte[image.Width*image.Height*3];
            for(var y=0;y<image.Height;y++)for(var x=0;x<image.Width;x++){
                var pixel=image.GetPixel(x,y);
                var offset=(y*image.Width+x)*3;
                pixels[offset]=pixel.R;pixels[offset+1]=pixel.G;
                pixels[offset+2]=pixel.B;
            }
            var result=new BarcodeReaderGeneric().Decode(
                pixels,image.Width,image.Height,RGBLuminanceSource.BitmapFormat.RGB24);
            check(result!=null && result.BarcodeFormat==BarcodeFormat.CODE_128 &&
                  result.Text==s.Value);
            var bytes=Tspl.EncodeBitmap(image,settings,new("tspl",s.Dpi,2,0),job.Copies);
            check(Encoding.ASCII.GetString(bytes, bytes.Length - 13, 13).EndsWith("PRINT 1,3\r\n"));
        }
        // Non-ASCII text and zero copies must both make a job invalid.
        check(!new BarcodePrintJob("штрихкод",new(),1).Valid());
        check(!new BarcodePrintJob("A00",new(),0).Valid());
        // A 70-character value on a 30x20 label must make Render throw ArgumentException.
        var rejected=false;
        try{
            var longSettings=new LabelSettings(){Width=30,Height=20};
            using(new BarcodePrintJob(new('A',70),longSettings,1).Render(203)){}
        }catch(ArgumentException){rejected=true;}
        check(rejected);
        // Sending through this path with these settings must fail with LicenseException.
        var licenseBlocked=false;
        try{PrintWorker.SendBarcodeAsync(
                new("0009",new(),1),"XP-365B",new("windows",203,2,0),null)
            .GetAwaiter().GetResult();}
        catch(LicenseException){licenseBlocked=true;}
        check(licenseBlocked);
    }
}
/// <summary>
/// Write packs the version, the creation time and the journal status, with the journal itself and
/// the logs folder, into the stream through SupportArchive.
/// </summary>
public static class StandaloneSupport {
    public static void Write(Stream output,string root){var journal=new EventJournal(root);
        SupportArchive.Write(output,new{Version=Updates.Current.ToString(),CreatedAt=DateTimeOffset.UtcNow,Journal=journal.Status},journal,Path.Combine(root,"logs"));}
    /// <summary>
    /// The default file name carries the local time as yyyyMMdd-HHmmss. Cancelling returns 0;
    /// FileMode.Create overwrites an existing file, and any failure while writing shows an error
    /// and returns 1.
    /// </summary>
    public static int Run(){using var save=new SaveFileDialog{Filter="Диагностика ZIP|*.zip",FileName="garmevex-startup-support-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".zip"};
        if(save.ShowDialog()!=DialogResult.OK)return 0;try{using var stream=new FileStream(save.FileName,FileMode.Create,FileAccess.Write,FileShare.None);
            // The report reads the same LocalApplicationData\VallaLix folder the app uses,
            // including its logs subfolder.
            Write(stream,Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"VallaLix"));
            MessageBox.Show("Отчёт запуска сохранён. В нём доступны локальные события и безопасные ошибки. Непереданные сообщения расширения останутся в браузере до восстановления связи.");return 0;
        }catch{MessageBox.Show("Не удалось сохранить отчёт. Выберите другую доступную папку.");return 1;}}}
