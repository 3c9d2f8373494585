/*
 * Drives the StudioApi bridge end to end. JSON-RPC 2.0 requests go in as lines of text and are
 * answered on an output writer, and tool calls are forwarded one line at a time over a named pipe
 * to the program. One test runs a pipe server in place of the program, one runs with no server,
 * and one checks the schema generated for LabelJob.
 */
using System.IO.Pipes;
using System.Text.Json;
using Xunit;

namespace LabelStudio.Tests;

/// <summary>
/// Tests in the same xUnit collection do not run in parallel, so only one test uses the pipe name
/// at a time.
/// </summary>
[Collection("pipe")]
public class StudioApiTests
{
    /// <summary>
    /// Requests are joined with newlines, the bridge runs to completion, and each non-empty output
    /// line is parsed as one JSON reply.
    /// </summary>
    static List<JsonElement> Run(params string[] requests)
    {
        var output = new StringWriter();
        StudioApi.Bridge(new StringReader(string.Join("\n", requests)), output).GetAwaiter().GetResult();
        return output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonSerializer.Deserialize<JsonElement>(l)).ToList();
    }

    [Fact]
    public async Task BridgeListsToolsAndForwardsACallToTheProgramPipe()
    {
        string? received = null;
        var server = Task.Run(async () =>
        {
            // One instance, restricted to the current user.
            using var pipe = new NamedPipeServerStream(StudioApi.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync();
            using var reader = new StreamReader(pipe); using var writer = new StreamWriter(pipe) { AutoFlush = true };
            // One request line is read and one reply written, which covers the single tools/call.
            received = await reader.ReadLineAsync();
            await writer.WriteLineAsync(StudioApi.Serialize(StudioApi.Text(new { revision = "r1" })));
        });
        var replies = Run(
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-11-25"}}""",
            """{"jsonrpc":"2.0","method":"notifications/initialized"}""",
            """{"jsonrpc":"2.0","id":2,"method":"tools/list","params":{}}""",
            """{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"studio_get_state","arguments":{}}}""",
            """{"jsonrpc":"2.0","id":4,"method":"nope"}""");
        await server;
        // Five requests give four replies, because the notification has no id and gets no answer.
        Assert.Equal(4, replies.Count);
        Assert.Equal("2025-11-25", replies[0].GetProperty("result").GetProperty("protocolVersion").GetString());
        var tools = replies[1].GetProperty("result").GetProperty("tools").EnumerateArray().ToList();
        Assert.Equal(38, tools.Select(t => t.GetProperty("name").GetString()).Distinct().Count());
        Assert.All(tools, t => Assert.Equal("object", t.GetProperty("inputSchema").GetProperty("type").GetString()));
        Assert.Equal("studio_get_state", JsonSerializer.Deserialize<JsonElement>(received!).GetProperty("name").GetString());
        var result = replies[2].GetProperty("result");
        Assert.False(result.GetProperty("isError").GetBoolean());
        Assert.Contains("r1", result.GetProperty("content")[0].GetProperty("text").GetString());
        // -32601 is the JSON-RPC code for an unknown method.
        Assert.Equal(-32601, replies[3].GetProperty("error").GetProperty("code").GetInt32());
    }

    [Fact]
    public void CallWithoutTheProgramComesBackAsAnErrorResult()
    {
        // With no pipe server listening, the call fails inside the result with isError set, not as
        // a JSON-RPC error.
        var reply = Run("""{"jsonrpc":"2.0","id":1,"method":"tools/call","params":{"name":"studio_check","arguments":{}}}""").Single();
        Assert.True(reply.GetProperty("result").GetProperty("isError").GetBoolean());
        Assert.Contains("not enabled", reply.GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString());
    }

    [Fact]
    public void JobSchemaDescribesTheLabelJob()
    {
        var schema = JsonSerializer.Deserialize<JsonElement>(StudioApi.Serialize(StudioApi.Schema(typeof(LabelJob))));
        // The schema is serialised and parsed again, so the test reads the same JSON a client
        // would receive.
        Assert.True(schema.GetProperty("properties").TryGetProperty("Ink", out _));
    }
}
