// STAND-IN for the camera helper (Camera/ScanCamera.exe) that the scanner window starts. The real
// helper drives a physical camera, which is not available here. This one lists a single stand-in
// camera and "captures" by copying the PNG named in ScanCamera.json ("image") beside it.
//   ScanCamera --list               prints [{"Id":"stand-in","Name":"Stand-in camera (copies a PNG)"}]
//   ScanCamera --capture ID TARGET  copies the configured PNG to TARGET
// Exit code 0 on success; otherwise a message on stderr and exit code 1.
using System.Text.Json;

try
{
    if (args is ["--list"])
    {
        Console.Write(JsonSerializer.Serialize(new[] { new { Id = "stand-in", Name = "Stand-in camera (copies a PNG)" } }));
        return 0;
    }
    if (args is ["--capture", "stand-in", var target])
    {
        var settings = Path.Combine(AppContext.BaseDirectory, "ScanCamera.json");
        var image = JsonDocument.Parse(File.ReadAllText(settings)).RootElement.GetProperty("image").GetString() ?? "";
        if (image.Length == 0 || !File.Exists(image)) throw new FileNotFoundException("Set \"image\" in " + settings + " to an existing PNG file.");
        File.Copy(image, target, true);
        return 0;
    }
    throw new ArgumentException("Use --list or --capture stand-in TARGET.");
}
catch (Exception e)
{
    Console.Error.Write(e.Message);
    return 1;
}
