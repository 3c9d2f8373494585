/*
 * Runs the stdio side of MCP. Bridge reads JSON-RPC lines and answers initialize, ping and
 * tools/list itself from the Tools table. For tools/call it hands off to Call, which opens a fresh
 * per-user named pipe to the running program, sends one request line and passes back the single
 * reply line as the result. Apart from the static serializer options and tool table, nothing is
 * shared between calls, and each call connects, talks and disposes its own pipe. All output uses
 * the Json options, which set no naming policy, so property names come out as declared.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace LabelStudio;

/// <summary>
/// The MCP layer. The running program answers tool calls on a named pipe (MainWindow.StartApi);
/// Bridge is the stdio MCP server an AI client starts with --mcp, and forwards each tool call to
/// that pipe as one request line.
/// </summary>
public static class StudioApi
{
    /// <summary>One pipe per Windows user; the pipe itself admits the current user only.</summary>
    public static string PipeName => "PrintLabelStudio.Mcp." + Environment.UserName;

    /// <summary>Property names stay as declared (PascalCase for records) and enums are written by name.</summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
        TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
    };

    /// <summary>
    /// With the Json options, enum values come out as their names rather than numbers.
    /// </summary>
    public static string Serialize(object value) => JsonSerializer.Serialize(value, Json);

    /// <summary>A tool result whose one text item is the value as JSON.</summary>
    public static object Text(object value) => new { content = new[] { new { type = "text", text = Serialize(value) } }, isError = false };

    /// <summary>
    /// Unlike Text, the message is sent as plain text rather than as serialised JSON, with isError
    /// set.
    /// </summary>
    public static object Error(string message) => new { content = new[] { new { type = "text", text = message } }, isError = true };

    /// <summary>
    /// The schema is built from the same options as Serialize, so its property names and enum
    /// strings match what the tools return.
    /// </summary>
    public static object Schema(Type type) => JsonSchemaExporter.GetJsonSchemaAsNode(Json, type);

    /// <summary>Each tool: name, description and its arguments as name:type, a trailing ? marking an optional one.</summary>
    static readonly (string Name, string Description, string Arguments)[] Tools =
    [
        ("studio_get_state", "Read the open label job, its revision and the automation folder.", ""),
        ("studio_job_schema", "Read the JSON schema of a label job.", ""),
        ("studio_search_stock", "Search the label stock catalogue.", "query:string"),
        ("studio_new_job", "Start a new job on a stock.", "stockId:string revision:string"),
        ("studio_replace_job", "Replace the open job with a complete job.", "job:object revision:string"),
        ("studio_set_output", "Set the output ink, bleed and text artbox.", "ink:string bleed:number? textArea:object revision:string"),
        ("studio_fit", "Fit or size master objects: safe, image, fill, centre, larger or smaller.", "objectIds:array mode:string revision:string"),
        ("studio_import_image", "Embed an image file from the automation folder.", "path:string assetName:string revision:string"),
        ("studio_open_job", "Open a .labeljob from the automation folder.", "path:string revision:string"),
        ("studio_save_job", "Save the job as a .labeljob in the automation folder.", "path:string overwrite:boolean? revision:string"),
        ("studio_check", "Freeze the job and report its layout issues.", ""),
        ("studio_preview", "Render one sheet as a PNG image.", "page:integer? dpi:integer?"),
        ("studio_export_pdf", "Export the print PDF (needs a production licence).", "path:string proof:boolean? overwrite:boolean? revision:string"),
        ("studio_codes_state", "Read the barcode/QR catalogue and its revision.", ""),
        ("studio_codes_search", "Search catalogue records.", "query:string"),
        ("studio_codes_example", "Load an example catalogue.", "index:integer expectedRevision:string"),
        ("studio_codes_upsert", "Add or replace a catalogue record.", "record:object expectedRevision:string"),
        ("studio_codes_delete", "Delete catalogue records.", "ids:array expectedRevision:string"),
        ("studio_codes_undo", "Undo or redo a catalogue change.", "redo:boolean expectedRevision:string"),
        ("studio_codes_open", "Open a .codesdb catalogue.", "path:string expectedRevision:string"),
        ("studio_codes_save", "Save the catalogue as a .codesdb.", "path:string overwrite:boolean? expectedRevision:string"),
        ("studio_codes_import", "Import catalogue records from CSV or XLSX.", "path:string expectedRevision:string"),
        ("studio_codes_export", "Export the catalogue as CSV or XLSX (needs a production licence).", "path:string expectedRevision:string"),
        ("studio_codes_decode", "Decode the codes in an image for review; nothing is changed.", "path:string"),
        ("studio_codes_labels", "Make a label job from catalogue records.", "ids:array qr:boolean expectedRevision:string expectedCodeRevision:string"),
        ("studio_scans_state", "Read the scan review history, its revision and analyses.", ""),
        ("studio_scans_analyse", "Analyse a scanned value without saving it.", "value:string"),
        ("studio_scans_decode", "Decode the codes in an image for review; nothing is saved.", "path:string"),
        ("studio_scans_add_decoded", "Add one reviewed decoded value, naming the image hash from studio_scans_decode.", "path:string index:integer sourceSha256:string revision:string"),
        ("studio_scans_add_manual", "Add literal text to the history.", "value:string revision:string"),
        ("studio_scans_review", "Edit the title, notes and reviewed flag of a history record.", "record:object revision:string"),
        ("studio_scans_delete", "Delete a history record.", "id:string revision:string"),
        ("studio_scans_undo", "Undo or redo a history change.", "redo:boolean revision:string"),
        ("studio_scans_example", "Load an example history.", "example:integer revision:string"),
        ("studio_scans_open", "Open a .scanreview history.", "path:string revision:string"),
        ("studio_scans_save", "Save the history as a new .scanreview.", "path:string revision:string"),
        ("studio_scans_import", "Import history inputs from CSV or XLSX.", "path:string revision:string"),
        ("studio_scans_export", "Export inputs or the report as CSV, XLSX or HTML (needs a production licence).", "path:string report:boolean revision:string"),
    ];

    /// <summary>
    /// "path:string overwrite:boolean? revision:string" gives the properties path, overwrite and
    /// revision, with path and revision required; an empty string gives an empty object with
    /// nothing required.
    /// </summary>
    static JsonObject ToolEntry((string Name, string Description, string Arguments) tool)
    {
        var properties = new JsonObject(); var required = new JsonArray();
        foreach (var argument in tool.Arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // The name is the text before the first colon and the type is the rest.
            var (name, type) = (argument[..argument.IndexOf(':')], argument[(argument.IndexOf(':') + 1)..]);
            if (!type.EndsWith('?')) required.Add(name);
            // The trailing ? marks an optional argument only and is stripped before the type is
            // written.
            properties[name] = new JsonObject { ["type"] = type.TrimEnd('?') };
        }
        return new JsonObject { ["name"] = tool.Name, ["description"] = tool.Description, ["inputSchema"] = new JsonObject { ["type"] = "object", ["properties"] = properties, ["required"] = required } };
    }

    /// <summary>
    /// No byte-order mark is written, so the first reply line begins with '{'; AutoFlush sends each
    /// reply as soon as it is written.
    /// </summary>
    public static Task Bridge() => Bridge(new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false)), new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });

    /// <summary>
    /// JSON-RPC 2.0, one message per line, until the input closes. Notifications get no answer.
    /// </summary>
    public static async Task Bridge(TextReader input, TextWriter output)
    {
        // ReadLineAsync returns null when the client closes the input, which ends the loop.
        while (await input.ReadLineAsync() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            // id is declared outside the try so an error reply can still echo it; it stays null if
            // parsing failed before the id was read.
            JsonNode? id = null; object? reply;
            // Malformed JSON, a line that is not an object (AsObject throws
            // InvalidOperationException) and wrongly typed fields are all answered with -32700.
            try
            {
                var request = JsonNode.Parse(line)!.AsObject();
                // A message without an id is a notification and gets no reply.
                if (!request.TryGetPropertyValue("id", out id)) continue;
                var parameters = request["params"] as JsonObject;
                // initialize echoes the client's protocol version when it sends one. The call
                // arguments are deep-cloned because a JsonNode can have only one parent, and Call
                // places them in a new object; missing arguments become an empty object.
                reply = (string?)request["method"] switch
                {
                    "initialize" => new { jsonrpc = "2.0", id, result = new { protocolVersion = (string?)parameters?["protocolVersion"] ?? "2025-06-18", capabilities = new { tools = new { } }, serverInfo = new { name = Brand.Product, version = Brand.Version } } },
                    "ping" => new { jsonrpc = "2.0", id, result = new { } },
                    "tools/list" => new { jsonrpc = "2.0", id, result = new { tools = Tools.Select(ToolEntry).ToArray() } },
                    "tools/call" => new { jsonrpc = "2.0", id, result = await Call((string?)parameters?["name"] ?? "", parameters?["arguments"]?.DeepClone() ?? new JsonObject()) },
                    _ => new { jsonrpc = "2.0", id, error = new { code = -32601, message = "Method not found." } },
                };
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
            { reply = new { jsonrpc = "2.0", id, error = new { code = -32700, message = "Invalid request: " + e.Message } }; }
            // The default options do not indent, so each reply is exactly one line.
            await output.WriteLineAsync(JsonSerializer.Serialize(reply, Json));
        }
    }

    /// <summary>Forwards one call to the running program and returns its answer as the tool result.</summary>
    static async Task<object> Call(string name, JsonNode arguments)
    {
        // CurrentUserOnly on the client side means it connects only to a pipe server running as
        // the same user.
        using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        // If nothing is listening within 3000 ms, the failure is returned as an error tool result
        // rather than a JSON-RPC error.
        try { await pipe.ConnectAsync(3000); }
        catch (Exception e) when (e is TimeoutException or IOException)
        { return Error("MCP access is not enabled. Open the program and choose Automation / MCP → Enable / disable AI access."); }
        // I/O or JSON failures after connecting also become error tool results, so the client
        // still gets a reply.
        try
        {
            // leaveOpen is true on both wrappers, so disposing one does not close the pipe the
            // other still uses; AutoFlush sends the request before the read begins.
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true) { AutoFlush = true };
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, true);
            await writer.WriteLineAsync(new JsonObject { ["name"] = name, ["arguments"] = arguments }.ToJsonString());
            // Exactly one reply line is read and returned unchanged as the result; a closed pipe
            // gives a null line, which is turned into an IOException.
            return JsonNode.Parse(await reader.ReadLineAsync() ?? throw new IOException("The program closed the MCP connection."))!;
        }
        catch (Exception e) when (e is IOException or JsonException) { return Error(e.Message); }
    }
}
