/*
 * Starts the MCP server on a free loopback port against a fresh project and talks to it over HTTP:
 * JSON-RPC 2.0 posts to /message, plus the OpenAPI document and the REST tool routes. Each test
 * gets its own server instance, built in the constructor and stopped in Dispose. RpcAsync wraps a
 * method and its params in a request envelope with a fixed id, and PostAsync parses whatever body
 * comes back, whatever the status.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using IxviVex.Commands.Server;
using Xunit;

namespace IxviVex.Tests;

/// <summary>
/// Shares the Revit fixture and its one document with the other classes in this collection.
/// </summary>
[Collection("Revit")]
public sealed class McpServerTests : IDisposable
{
    private readonly RevitMcpServer _server = new();
    private readonly HttpClient _http = new();

    public McpServerTests(RevitFixture revit)
    {
        revit.NewProject();
        // Binding to port 0 lets the OS pick a free port; the probe releases it at once so the
        // server can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server.Start(port);
        _http.BaseAddress = new Uri($"http://127.0.0.1:{port}/");
    }

    public void Dispose()
    {
        _server.Stop();
        _http.Dispose();
    }

    private async Task<JsonElement> PostAsync(string path, string body)
    {
        // The status code is not checked, so error bodies are parsed just like results.
        using var response = await _http.PostAsync(path, new StringContent(body, Encoding.UTF8, "application/json"));
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    private Task<JsonElement> RpcAsync(string method, string parameters = "{}") =>
        PostAsync("message", $$"""{"jsonrpc":"2.0","id":7,"method":"{{method}}","params":{{parameters}}}""");

    [Fact]
    public async Task JsonRpc_InitializeListCallPing()
    {
        var init = await RpcAsync("initialize");
        Assert.Equal(7, init.GetProperty("id").GetInt32());
        Assert.Equal("IxviVex", init.GetProperty("result").GetProperty("serverInfo").GetProperty("name").GetString());

        var tools = (await RpcAsync("tools/list")).GetProperty("result").GetProperty("tools").EnumerateArray()
            .Select(t => t.GetProperty("name").GetString()).ToList();
        // Every tool class the catalog finds is listed.
        Assert.Subset(tools.ToHashSet(), new HashSet<string?> { "GetModelContext", "CreateWall", "SetElementParameters", "DeleteElements", "TagElement", "DimensionElements", "PlaceViewOnSheet", "ToggleRevitTheme" });

        // tools/call wraps the tool's JSON as text in content[0], so the test parses it a second
        // time.
        var call = (await RpcAsync("tools/call", """{"name":"GetModelContext","arguments":{}}""")).GetProperty("result");
        Assert.False(call.GetProperty("isError").GetBoolean());
        var context = JsonDocument.Parse(call.GetProperty("content")[0].GetProperty("text").GetString()!).RootElement;
        Assert.Equal("Level 0", context.GetProperty("activeView").GetProperty("name").GetString());
        Assert.Equal(2, context.GetProperty("levels").GetArrayLength());

        Assert.Equal(JsonValueKind.Object, (await RpcAsync("ping")).GetProperty("result").ValueKind);
        // Unsupported methods get the JSON-RPC error code -32601, "Method not found".
        Assert.Equal(-32601, (await RpcAsync("resources/list")).GetProperty("error").GetProperty("code").GetInt32());
    }

    [Fact]
    public async Task OpenApiAndRestTools()
    {
        var openApi = JsonDocument.Parse(await _http.GetStringAsync("openapi.json")).RootElement;
        Assert.True(openApi.GetProperty("paths").TryGetProperty("/api/tools/QueryElements", out _));

        // A page of another site is refused before the tool runs: the levels stay two.
        using var crossSite = new HttpRequestMessage(HttpMethod.Post, "api/tools/CreateLevel") { Content = new StringContent("""{"elevationMm":9000}""") };
        // A request carrying another site's Origin is answered with 403.
        crossSite.Headers.Add("Origin", "http://example.com");
        Assert.Equal(HttpStatusCode.Forbidden, (await _http.SendAsync(crossSite)).StatusCode);

        var levels = await PostAsync("api/tools/QueryElements", """{"category":"Levels"}""");
        // The level count is still two, so the refused request created no level.
        Assert.Equal(2, levels.GetProperty("count").GetInt32());

        var unknown = await PostAsync("api/tools/NoSuchTool", "{}");
        // An unknown tool name comes back as a JSON error that names it.
        Assert.Equal("Unknown tool 'NoSuchTool'.", unknown.GetProperty("error").GetString());
    }
}
