/*
 * Decodes the image, converts it to 32-bit BGRA, and clears the alpha of near-white pixels that
 * touch the border. The fill is breadth-first and starts from every edge pixel. The result is
 * encoded as a 96 DPI PNG.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace LabelStudio;
/// <summary>Creates a true-alpha copy by clearing near-white background connected to the image edge.</summary>
public static class ImageTransparency {
 public static byte[] RemoveOutsideWhite(byte[] source,int tolerance) {
  // The threshold is 255 minus tolerance, so a tolerance of 20 clears pixels whose blue, green and
  // red are all at least 235.
  if (tolerance<0 || tolerance>80) throw new ArgumentException("White tolerance must be 0–80.");
  using var input=new MemoryStream(source);
  var frame=BitmapFrame.Create(input,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.OnLoad);
  // Checked arithmetic turns an overflowing pixel count into an exception before the 25 megapixel
  // cap is tested.
  int width=frame.PixelWidth,height=frame.PixelHeight; int pixelsTotal=checked(width*height); if (pixelsTotal>25000000) throw new ArgumentException("Use an image of at most 25 megapixels for background removal.");
  var bgra=new FormatConvertedBitmap(frame,PixelFormats.Bgra32,null,0); var pixels=new byte[checked(pixelsTotal*4)]; bgra.CopyPixels(pixels,width*4,0);
  var seen=new bool[pixelsTotal]; var queue=new Queue<int>(); int threshold=255-tolerance;
  // A pixel is marked seen before it is tested, so it is queued at most once. A non-white pixel is
  // marked but not queued, which stops the fill there. Already transparent pixels spread it.
  void Visit(int q) { if(seen[q])return; seen[q]=true; int o=q*4; if(pixels[o+3]==0 || (pixels[o]>=threshold&&pixels[o+1]>=threshold&&pixels[o+2]>=threshold)) { queue.Enqueue(q); pixels[o+3]=0; } }
  for(int x=0;x<width;x++){Visit(x);Visit((height-1)*width+x);} for(int y=0;y<height;y++){Visit(y*width);Visit(y*width+width-1);}
  // Only the four direct neighbours are used, so white areas joined to the border only at a corner
  // stay opaque.
  while(queue.Count>0) { int q=queue.Dequeue(); int x=q%width,y=q/width; if(x>0)Visit(q-1); if(x+1<width)Visit(q+1); if(y>0)Visit(q-width); if(y+1<height)Visit(q+width); }
  var result=BitmapSource.Create(width,height,96,96,PixelFormats.Bgra32,null,pixels,width*4); var encoder=new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(result));
  using var output=new MemoryStream(); encoder.Save(output); return output.ToArray();
 }
}
