using System.Drawing;

namespace AllaZo;
internal static class BrandAssets
{
 /// <summary>
 /// Resources are looked up by the "AllaZo.Assets." prefix; a missing one throws instead of
 /// returning null.
 /// </summary>
 static Stream Resource(string name)=>typeof(BrandAssets).Assembly.GetManifestResourceStream("AllaZo.Assets."+name)??throw new InvalidDataException("Не найден ресурс оформления "+name);
 /// <summary>
 /// The image is copied into a new Bitmap so it no longer depends on the stream, which is disposed
 /// here.
 /// </summary>
 public static Bitmap Logo(){using var source=Resource("brand.png");using var image=Image.FromStream(source);return new Bitmap(image);}
 public static Icon AppIcon(){using var source=Resource("app.ico");using var icon=new Icon(source);return (Icon)icon.Clone();}
 /// <summary>
 /// Loads the 32×32 size from the icon file and returns a clone that outlives the disposed stream.
 /// </summary>
 public static Icon TrayIcon(){using var source=Resource("tray.ico");using var icon=new Icon(source,new Size(32,32));return (Icon)icon.Clone();}
}
