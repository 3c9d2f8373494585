/*
 * Decodes barcodes and 2D codes from a single still PNG or JPEG image. Image caps the file size
 * and hands the bytes to Bytes, which checks format, frame count and dimensions. Bytes then
 * converts the frame to 32-bit BGRA pixels and runs a multi-code reader limited to eight
 * symbologies. Results come back as distinct code and symbology pairs, and an empty or oversized
 * result set is an error.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows;
using ZXing;
using ZXing.Common;

namespace LabelStudio;

public sealed record DecodedCode(string Code,string Symbology);

public static class CodeScan
{
    public static DecodedCode[] Image(string path,CancellationToken token=default)
    {
        // The 8 MiB bound is applied before decompression or decoding to keep input bounded.
        if(new FileInfo(path).Length>8_388_608)throw new ArgumentException("Choose a PNG/JPEG scan image of at most 8 MiB.");
        return Bytes(File.ReadAllBytes(path),token);
    }
    public static DecodedCode[] Bytes(byte[] bytes,CancellationToken token=default)
    {
        token.ThrowIfCancellationRequested();
        if(bytes.Length>8_388_608||bytes.Length==0)throw new ArgumentException("Choose a PNG/JPEG scan image of at most 8 MiB.");
        using var input=new MemoryStream(bytes);
        var decoder=BitmapDecoder.Create(input,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.Default);
        if(decoder is not(PngBitmapDecoder or JpegBitmapDecoder)||decoder.Frames.Count is not 1)throw new ArgumentException("Choose one PNG or JPEG image, not an animated or multi-page file.");
        var frame=decoder.Frames[0];
        var width=frame.PixelWidth;
        var height=frame.PixelHeight;
        // Both the per-side and total limits apply: 2000×2000 is exactly 4,000,000 pixels and
        // passes, while 2001×2000 fails. The cap also keeps width*height*4 well inside int range
        // for the pixel buffer.
        if(width<1||height<1||width>4096||height>4096||(long)width*height>4_000_000)throw new ArgumentException("Scan images are limited to 4 million pixels and 4,096 pixels per side. Crop a copy to the code area first.");
        token.ThrowIfCancellationRequested();
        var converted=new FormatConvertedBitmap(frame,PixelFormats.Bgra32,null,0);
        var pixels=new byte[width*height*4];
        // The stride is width*4 because every BGRA32 pixel takes four bytes, matching the buffer
        // size above.
        converted.CopyPixels(pixels,width*4,0);
        var source=new RGBLuminanceSource(pixels,width,height,RGBLuminanceSource.BitmapFormat.BGRA32);
        var reader=new BarcodeReaderGeneric{Options=new DecodingOptions{TryHarder=true,PossibleFormats=[BarcodeFormat.QR_CODE,BarcodeFormat.CODE_128,BarcodeFormat.EAN_13,BarcodeFormat.EAN_8,BarcodeFormat.UPC_A,BarcodeFormat.UPC_E,BarcodeFormat.CODE_39,BarcodeFormat.DATA_MATRIX]}};
        // A null result is treated as no codes, which the length check below then rejects.
        var results=reader.DecodeMultiple(source)??[];
        // The decoder may block past a token without an explicit poll; do not return stale completion.
        token.ThrowIfCancellationRequested();
        // One image may contain duplicate codes.
        var decoded=results.Select(r=>new DecodedCode(r.Text,r.BarcodeFormat is BarcodeFormat.CODE_128?"Code128":r.BarcodeFormat is BarcodeFormat.QR_CODE?"QR":r.BarcodeFormat.ToString())).Distinct().ToArray();
        if(decoded.Length==0)throw new ArgumentException("No supported code was decoded. Use a sharper cropped image or type the literal code, then review it.");
        if(decoded.Length>100)throw new ArgumentException("The image contains too many decoded codes. Crop a smaller region.");
        return decoded;
    }
}
