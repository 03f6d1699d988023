/*
 * Turns a rendered label bitmap into TSPL bytes and sends them to a printer as a raw print job.
 * Encode renders the card at the transport's dpi, Raster packs the pixels one bit each, and
 * EncodeBitmap wraps that packed data in a text header and a PRINT command. SubmitMeasured times
 * encoding and submission separately and reports both times through its callback, even when a step
 * throws.
 */
using System.Diagnostics; using System.Drawing; using System.Text; using System.Runtime.InteropServices;
namespace AllaZo;
public static class Tspl{
 /// <summary>
 /// Each row takes (width+7)/8 bytes, so a width of 10 gives 2 bytes per row. Every bit starts set,
 /// and a pixel clears its bit when its weighted brightness, read in B,G,R byte order with alpha
 /// ignored, falls below 128000. For example, R=200, G=100, B=50 gives 50*114+100*587+200*299 =
 /// 124200, so that pixel is cleared. Pixel x=9 lands in byte 1 under mask 0x40.
 /// </summary>
 public static byte[] Raster(Bitmap bitmap){int stride=(bitmap.Width+7)/8;var data=Enumerable.Repeat((byte)0xFF,stride*bitmap.Height).ToArray();var lockData=bitmap.LockBits(new Rectangle(0,0,bitmap.Width,bitmap.Height),System.Drawing.Imaging.ImageLockMode.ReadOnly,System.Drawing.Imaging.PixelFormat.Format32bppArgb);try{var row=new byte[Math.Abs(lockData.Stride)];for(int y=0;y<bitmap.Height;y++){Marshal.Copy(IntPtr.Add(lockData.Scan0,y*lockData.Stride),row,0,row.Length);for(int x=0;x<bitmap.Width;x++){int p=x*4;int luma=row[p]*114+row[p+1]*587+row[p+2]*299;if(luma<128000)data[y*stride+x/8]&= (byte)~(128>>(x%8));}}}finally{bitmap.UnlockBits(lockData);}return data;}
 public static byte[] Encode(VirtualCard card,PrintTransport transport){if(!card.Valid()||!transport.Valid()||transport.Mode!="tspl")throw new InvalidDataException("Некорректное задание TSPL.");var settings=BarcodePolicy.EffectiveSettings(card);using var bitmap=Labels.Preview(card,transport.Dpi);return EncodeBitmap(bitmap,settings,transport,1);}
 /// <summary>
 /// The gap is written invariantly with up to three decimals, so 2 gives "2" and 2.5 gives "2.5".
 /// SPEED is left out when it is 0.
 /// </summary>
 internal static byte[] EncodeBitmap(Bitmap bitmap,LabelSettings settings,PrintTransport transport,int copies){var raster=Raster(bitmap);string gap=transport.Gap.ToString("0.###",System.Globalization.CultureInfo.InvariantCulture),speed=transport.SpeedIps==0?"":$"SPEED {transport.SpeedIps.ToString(System.Globalization.CultureInfo.InvariantCulture)}\r\n";var head=Encoding.ASCII.GetBytes($"{speed}SIZE {settings.Width} mm,{settings.Height} mm\r\nGAP {gap} mm,0 mm\r\nDIRECTION 1,0\r\nREFERENCE 0,0\r\nSHIFT 0\r\nOFFSET 0 mm\r\nCLS\r\nBITMAP 0,0,{(bitmap.Width+7)/8},{bitmap.Height},0,");var tail=Encoding.ASCII.GetBytes("\r\nPRINT 1,"+copies.ToString(System.Globalization.CultureInfo.InvariantCulture)+"\r\n");byte[] result=new byte[head.Length+raster.Length+tail.Length];head.CopyTo(result,0);raster.CopyTo(result,head.Length);tail.CopyTo(result,head.Length+raster.Length);return result;}
 /// <summary>
 /// encode stays null if Encode throws. submit is measured even when Send throws, and timing is
 /// always called.
 /// </summary>
 public static void SubmitMeasured(VirtualCard card,string printer,PrintTransport transport,Action<double?,double?> timing){if(!PrinterPolicy.IsSupportedPrinter(printer))throw new InvalidDataException("Выберите установленный принтер этикеток.");double? encode=null,submit=null;try{var timer=Stopwatch.StartNew();var bytes=Encode(card,transport);encode=timer.Elapsed.TotalMilliseconds;timer.Restart();try{RawPrinting.Send(new NativeRawJob(),printer,"ЯчейкаПро — "+card.Cell,bytes);}finally{submit=timer.Elapsed.TotalMilliseconds;}}finally{timing(encode,submit);}}
}
public static class RawPrinting{
 /// <summary>
 /// Abort runs only for a job that was opened but not finished. Its own exceptions are swallowed,
 /// so the original error still propagates. A short write is an error and is not retried.
 /// </summary>
 public static void Send(IRawJob job,string printer,string title,byte[] bytes){using(job){bool open=false,finished=false;try{job.Open(printer,title);open=true;job.StartPage();int written=job.Write(bytes);if(written!=bytes.Length)throw new IOException("Неполная передача TSPL. Проверьте очередь и принтер; автоматического повтора нет.");job.EndPage();job.EndDocument();finished=true;}finally{if(open&&!finished){try{job.Abort();}catch{}}}}}
}
