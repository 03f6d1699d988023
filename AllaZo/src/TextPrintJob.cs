using System.Drawing;

namespace AllaZo;

/// <summary>
/// A free-text label of one or more lines, printed through the worker like a barcode label.
/// </summary>
public sealed class TextPrintJob
{
 public const int MaximumLength=200,MaximumCopies=20;
 public TextPrintJob(string text,LabelSettings settings,int copies){Text=text;Settings=settings;Copies=copies;}
 public string Text{get;}
 public LabelSettings Settings{get;}
 public int Copies{get;}
 /// <summary>
 /// Letters of any script are allowed; the only control character is the line break.
 /// </summary>
 public bool Valid()=>Text is{Length:>=1 and <=MaximumLength}&&!string.IsNullOrWhiteSpace(Text)&&Text.All(c=>c=='\n'||!char.IsControl(c))&&Settings!=null&&Settings.Valid()&&Copies is>=1 and<=MaximumCopies;
 public Bitmap Render(int dpi)
 {
  if(!Valid()||dpi is not(203 or 300))throw new ArgumentException("Введите текст этикетки.");
  int Pixels(double millimeters)=>(int)Math.Round(millimeters*dpi/25.4);
  int width=Pixels(Settings.Width),height=Pixels(Settings.Height),left=Pixels(Settings.Left)+Pixels(1),top=Pixels(Settings.Top)+Pixels(1);
  var area=new RectangleF(left,top,width-left-Pixels(1),height-top-Pixels(1));
  var bitmap=new Bitmap(width,height);
  try
  {
   bitmap.SetResolution(dpi,dpi);
   using var graphics=Graphics.FromImage(bitmap);
   graphics.Clear(Color.White);graphics.TextRenderingHint=System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
   // The font has a fixed size; text that does not fit is refused rather than shrunk.
   using var font=new Font("Arial",Pixels(3.5),FontStyle.Bold,GraphicsUnit.Pixel);
   using var format=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center};
   var size=graphics.MeasureString(Text,font,(int)area.Width,format);
   if(area.Width<=0||size.Width>area.Width||size.Height>area.Height)throw new ArgumentException("Текст не помещается. Сократите его или выберите более крупную этикетку.");
   graphics.DrawString(Text,font,Brushes.Black,area,format);
   if(Settings.Rotation==180)bitmap.RotateFlip(RotateFlipType.RotateNoneFlipXY);
   return bitmap;
  }
  catch{bitmap.Dispose();throw;}
 }
}
