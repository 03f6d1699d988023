/*
 * Validates a label request and renders it as a Code 128 bitmap at 203 or 300 dpi, with bars above
 * centred text. Render converts the millimetre settings to pixels and derives an integer module
 * width. It checks that bars and text fit, draws them, and can rotate the image 180°.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Text.Json;
using ZXing;
using ZXing.OneD;

namespace AllaZo;

public sealed record BarcodePrintJob(string Code,LabelSettings Settings,int Copies)
{
 public const int MaximumLength=80,MaximumCopies=20;
 private const int QuietZoneModules=20;
 /// <summary>
 /// Code must be 1–80 characters from space through tilde and not all spaces; Copies must be 1–20.
 /// </summary>
 public bool Valid()=>Code is{Length:>=1 and <=MaximumLength}&&Code.Any(c=>c!=' ')&&Code.All(c=>c>=' '&&c<='~')&&Settings!=null&&Settings.Valid()&&Copies is>=1 and<=MaximumCopies;
 public Bitmap Render(int dpi)
 {
  if(!Valid()||dpi is not(203 or 300))throw new ArgumentException("Введите код латиницей, цифрами или символами с обычной клавиатуры.");
  // For example, 2.35 mm at 203 dpi is 2.35*203/25.4 ≈ 18.78, rounded to 19 px.
  var bits=new Code128Writer().encode(Code);int Pixels(double millimeters)=>(int)Math.Round(millimeters*dpi/25.4);
  // Module width divides the usable area by the symbol length plus QuietZoneModules extra modules,
  // leaving spare margin; left and top include a fixed 1 mm inset.
  int width=Pixels(Settings.Width),height=Pixels(Settings.Height),left=Pixels(Settings.Left)+Pixels(1),top=Pixels(Settings.Top)+Pixels(1),area=width-left-Pixels(1),module=area/(bits.Length+QuietZoneModules);
  // For a 50 mm label at 203 dpi with zero Left: width is 400, left is 8, area is 400-8-8=384. A
  // 90-module symbol gives 384/110=3 px per module. Fewer than 2 px is rejected.
  if(module<2)throw new ArgumentException("Код не помещается. Выберите более широкую этикетку в настройках принтера.");
  // The bitmap is disposed if any later step throws; on return the caller owns it.
  var bitmap=new Bitmap(width,height);
  try
  {
   bitmap.SetResolution(dpi,dpi);
   using var graphics=Graphics.FromImage(bitmap);
   graphics.Clear(Color.White);graphics.TextRenderingHint=System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
   using var font=new Font("Segoe UI",Pixels(2.35),GraphicsUnit.Pixel);
   using var format=(StringFormat)StringFormat.GenericTypographic.Clone();
   format.FormatFlags|=StringFormatFlags.NoWrap|StringFormatFlags.MeasureTrailingSpaces;
   SizeF textSize=graphics.MeasureString(Code,font,10000,format);
   if(textSize.Width>area)throw new ArgumentException("Код не помещается. Выберите более широкую этикетку в настройках принтера.");
   // Text sits 1.5 mm above the bottom edge, and the bars end 1 mm above the text; they must be at
   // least 8 mm tall.
   var textY=height-Pixels(1.5)-(int)Math.Ceiling(textSize.Height);
   var barcodeHeight=textY-top-Pixels(1);
   if(barcodeHeight<Pixels(8))throw new ArgumentException("Мало места по высоте. Уменьшите верхнее смещение или выберите более высокую этикетку.");
   int barcodeWidth=bits.Length*module;
   // Half of the unused area goes to each side; for example, (384-270)/2 = 57 px offset.
   int x=left+(area-barcodeWidth)/2;
   for(int i=0;i<bits.Length;i++)if(bits[i])graphics.FillRectangle(Brushes.Black,x+i*module,top,module,barcodeHeight);
   graphics.DrawString(Code,font,Brushes.Black,left+(area-textSize.Width)/2,textY,format);
   // A flip on both axes equals a half turn. Rotation values other than 180 leave the image as
   // drawn.
   if(Settings.Rotation==180)bitmap.RotateFlip(RotateFlipType.RotateNoneFlipXY);
   return bitmap;
  }
  catch{bitmap.Dispose();throw;}
 }
}
