/*
 * Turns images into scan review results. The bytes come from an image file, from a screenshot
 * encoded as PNG, or from a camera capture made by an external helper program, and Decode hashes
 * them and passes them to CodeScan. Capture takes one of the camera ids that the helper's "--list"
 * output returned. Helper runs the program with a 35-second limit linked to the caller's token.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Media.Imaging;
namespace LabelStudio;
public sealed record ScanCameraDevice(string Id,string Name);public static class ScanReviewCapture{
/// <summary>
/// Empty files and files over 8 MiB (8,388,608 bytes) are rejected before reading; cancellation is
/// checked only after the whole read.
/// </summary>
public static byte[] ReadImage(string path,CancellationToken token){using var s=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);if(s.Length>8*1024*1024||s.Length==0)throw new ArgumentException("Choose a PNG/JPEG image up to8MiB.");
 var bytes=new byte[s.Length];s.ReadExactly(bytes);token.ThrowIfCancellationRequested();return bytes;}
/// <summary>
/// Every result from one image carries the same uppercase hex SHA-256 of the full input bytes,
/// along with the caller's kind and source.
/// </summary>
public static ScanReviewDecoded[] Decode(byte[] bytes,string kind,string source,CancellationToken token=default){var sha=Convert.ToHexString(SHA256.HashData(bytes));return CodeScan.Bytes(bytes,token).Select(x=>new ScanReviewDecoded(x.Code,x.Symbology,kind,source,sha)).ToArray();}
/// <summary>
/// Each side must be 1 to 4096 pixels and the area at most 4,000,000, so 2000×2000 passes but
/// 4096×4096 (16,777,216) fails; the encoded PNG is also capped at 8 MiB.
/// </summary>
public static byte[] Screenshot(BitmapSource image){if(image.PixelWidth<1||image.PixelHeight<1||image.PixelWidth>4096||image.PixelHeight>4096||(long)image.PixelWidth*image.PixelHeight>4_000_000)throw new ArgumentException("Use a cropped screenshot up to4million pixels and4096pixels per side.");var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(image));using var ms=new MemoryStream();encoder.Save(ms);if(ms.Length>8*1024*1024)throw new ArgumentException("Screenshot exceeds8MiB; crop a smaller region.");return ms.ToArray();}
/// <summary>
/// OnLoad caches the pixels so the stream can be disposed, and Freeze lets the frame be used from
/// other threads.
/// </summary>
public static BitmapSource Preview(byte[] bytes){using var ms=new MemoryStream(bytes);var f=BitmapFrame.Create(ms,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.OnLoad);f.Freeze();return f;}
public static async Task<ScanCameraDevice[]>Cameras(CancellationToken token){var json=await Helper(["--list"],token);return JsonSerializer.Deserialize<ScanCameraDevice[]>(json,new JsonSerializerOptions{PropertyNameCaseInsensitive=true})??[];}
/// <summary>
/// Each capture gets its own temp folder; cleanup deletes the file and removes the folder only when
/// it is empty.
/// </summary>
public static async Task<byte[]>Capture(string id,CancellationToken token){var dir=Path.Combine(Path.GetTempPath(),"PrintLabelStudio-camera-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(dir);var target=Path.Combine(dir,"capture.png");try{await Helper(["--capture",id,target],token);return ReadImage(target,token);}finally{if(File.Exists(target))File.Delete(target);if(Directory.Exists(dir)&&!Directory.EnumerateFileSystemEntries(dir).Any())Directory.Delete(dir);}}
static async Task<string>Helper(string[]args,CancellationToken token){var script=Path.Combine(AppContext.BaseDirectory,"Camera","ScanCamera.exe");if(!File.Exists(script))throw new FileNotFoundException("Camera helper is missing. Extract the complete package or import an existing photo.");
 // Both output streams are read while waiting for exit so the helper cannot stall on a full pipe.
 // On cancellation the process tree is killed; a cancelled caller token rethrows as is, and
 // otherwise the 35-second timer fired and becomes a TimeoutException.
 using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);timeout.CancelAfter(TimeSpan.FromSeconds(35));var start=new ProcessStartInfo{FileName=script,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};foreach(var a in args)start.ArgumentList.Add(a);using var p=Process.Start(start)??throw new IOException("Camera helper did not start.");try{var stdout=p.StandardOutput.ReadToEndAsync(timeout.Token);var stderr=p.StandardError.ReadToEndAsync(timeout.Token);await p.WaitForExitAsync(timeout.Token);var json=await stdout;string errors=await stderr;if(json.Length>1048576||errors.Length>16384)throw new IOException("Unexpected camera response.");if(p.ExitCode!=0)throw new IOException("Camera capture unavailable: "+errors+" Choose another camera or import an existing image.");return json;}catch(OperationCanceledException){try{if(!p.HasExited)p.Kill(true);}catch{}if(token.IsCancellationRequested)throw;throw new TimeoutException("Camera operation timed out; no scan history was added.");}}}
