/*
 * Serves a catalog of static tool methods over loopback HTTP, both as JSON-RPC messages with
 * server-sent event (SSE) streams and as plain per-tool POST endpoints described by an OpenAPI
 * document. Start first builds the tool schemas by reflection. It then listens with HttpListener,
 * or with a TcpListener that parses HTTP by hand if HttpListener cannot start. Both request
 * handlers route to the same ProcessJsonRpcAsync and ExecuteToolAsync, which bind JSON arguments
 * to parameters by name, invoke the method and race its Task<string> against a 25-second timeout.
 * The shared state is the tool table, the two cached JSON documents and a concurrent set of open
 * SSE writers.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

using IxviVex.Commands.Tools;
using IxviVex.Commands.Views;


namespace IxviVex.Commands.Server;

/// <summary>
/// Instance gives one shared server, but the constructor is public too. Each object keeps its own
/// tool table, listeners and SSE writer set, so two objects started on different ports run
/// independently.
/// </summary>
public sealed class RevitMcpServer
{
    /// <summary>
    /// Used only for parameters that are not string, enum, bool or numeric. Property names match
    /// case-insensitively, numbers may arrive as strings, and enums may be camelCase names or
    /// integers.
    /// </summary>
    private static readonly JsonSerializerOptions McpJsonOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
    };
    /// <summary>
    /// Maps a tool name (the method name with a trailing "Async" removed) to the method and its
    /// whole tool definition. The lookup ignores case, so a call for "getviews" finds "GetViews".
    /// It is filled by BuildToolSchemas and read by ExecuteToolAsync.
    /// </summary>
    private readonly Dictionary<string, (MethodInfo Method, JsonObject Schema)> _tools = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used as a concurrent set, since the byte value carries nothing. Request tasks add and remove
    /// writers while the broadcast task in SendJsonRpcResponseAsync enumerates it on another
    /// thread.
    /// </summary>
    private readonly ConcurrentDictionary<StreamWriter, byte> _sseWriters = new();
    private HttpListener? _listener;
    private TcpListener? _tcpListener;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Holds an empty tool list until Start runs BuildToolSchemas. tools/list and GetToolsListJson
    /// return this cached text as it stands.
    /// </summary>
    private string _toolsListJson = "{\"tools\":[]}";
    private string _openApiJson = "{}";

    public int Port { get; private set; } = 5005;
    /// <summary>
    /// True while HttpListener is listening, or whenever the TCP fallback is assigned. Stop clears
    /// both.
    /// </summary>
    public bool IsRunning => _listener?.IsListening == true || _tcpListener != null;

    public RevitMcpServer() { }

    public static readonly RevitMcpServer Instance = new RevitMcpServer();

    /// <summary>
    /// Returns the cached list, so before the first Start it is {"tools":[]}.
    /// </summary>
    public string GetToolsListJson() => _toolsListJson;

    public void Start(int port = 5005)
    {
        // A second Start while running does nothing, even with a different port. Call Stop first
        // to change ports.
        if (IsRunning) return;
        // Port is set before BuildToolSchemas because the OpenAPI "servers" URL embeds it.
        Port = port;
        _cts = new CancellationTokenSource();
        // Rebuilds on every Start. Existing _tools entries are overwritten by name rather than
        // cleared.
        BuildToolSchemas();

        try
        {
            _listener = new HttpListener();
            // If Start throws, for example with an HttpListenerException for a port in use or a
            // missing URL permission, the catch below switches to the TCP fallback on the same
            // port.
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();

            try { _listener.Prefixes.Add($"http://localhost:{Port}/"); } catch { }

            // The accept loop runs on the thread pool, and Start returns as soon as the listener
            // is up.
            _ = Task.Run(() => ListenLoopAsync(_cts.Token));
        }
        catch (Exception)
        {
            // Any half-started HttpListener is released first, so IsRunning cannot report it as
            // running.
            try { _listener?.Close(); } catch { }
            _listener = null;

            // Fall back to a raw TCP listener when HttpListener is unavailable
            try
            {
                // Bound to IPAddress.Loopback only, so the fallback also accepts local connections
                // only.
                _tcpListener = new TcpListener(IPAddress.Loopback, Port);
                _tcpListener.Start();
                _ = Task.Run(() => TcpListenLoopAsync(_cts.Token));
            }
            catch (Exception)
            {
                // Nothing listens: the caller is told, and a later Start can try again.
                _tcpListener = null;
                // The exception reaches the caller of Start.
                throw;
            }
        }
    }

    /// <summary>
    /// May be called whether or not Start ran, because every member is null-checked. Cancelling
    /// first lets the accept loops and SSE ping loops end through their cancellation filters rather
    /// than the generic catch.
    /// </summary>
    public void Stop()
    {
        try
        {
            // Cancelling the token also ends each open SSE stream's Task.Delay, which removes its
            // writer from _sseWriters.
            _cts?.Cancel();
            _listener?.Stop();
            _listener?.Close();
        }
        catch { }
        finally { _listener = null; }
        // Kept in its own try so that a failure stopping HttpListener cannot skip the TCP
        // listener.
        try { _tcpListener?.Stop(); } catch { }
        finally { _tcpListener = null; }
    }

    /// <summary>
    /// Reads every method from RevitToolCatalog.GetTools. For each it builds a JSON Schema of its
    /// parameters, a tool definition for tools/list and an OpenAPI path item, then caches the
    /// serialized tools list and OpenAPI document.
    /// </summary>
    private void BuildToolSchemas()
    {
        var toolsArray = new JsonArray();
        var paths = new JsonObject();

        foreach (var method in RevitToolCatalog.GetTools())
        {
            var rawName = method.Name;
            // For example "GetViewsAsync" becomes "GetViews", because [..^5] drops the five
            // characters of "Async". Methods without the suffix keep their name.
            var name = rawName.EndsWith("Async", StringComparison.Ordinal)
                ? rawName[..^5]
                : rawName;

            // Without a [Description] attribute, the tool name doubles as its description.
            var desc = method.GetCustomAttribute<DescriptionAttribute>()?.Description ?? name;

            var props = new JsonObject();
            var required = new JsonArray();

            foreach (var param in method.GetParameters())
            {
                // CancellationToken parameters are hidden from clients; ExecuteToolAsync fills
                // them in itself.
                if (param.ParameterType == typeof(CancellationToken)) continue;

                // Unwraps nullable types, so an int? parameter is described as "integer".
                var pType = Nullable.GetUnderlyingType(param.ParameterType) ?? param.ParameterType;
                // Anything not listed, such as enums, DateTime or complex objects, is described as
                // "string". Complex objects are still deserialized from whatever JSON arrives.
                var jsonType = pType == typeof(string) ? "string" :
                               pType == typeof(bool) ? "boolean" :
                               pType == typeof(int) || pType == typeof(long) ? "integer" :
                               pType == typeof(double) || pType == typeof(float) ? "number" : "string";

                var pDesc = param.GetCustomAttribute<DescriptionAttribute>()?.Description ?? param.Name ?? "";
                var propSchema = new JsonObject
                {
                    ["type"] = jsonType,
                    ["description"] = pDesc
                };

                // Enum names are listed so clients can choose one. ExecuteToolAsync accepts them
                // case-insensitively, and also as integers.
                if (pType.IsEnum)
                {
                    var enumValues = new JsonArray();
                    foreach (var enumName in Enum.GetNames(pType))
                        enumValues.Add(enumName);
                    propSchema["enum"] = enumValues;
                }

                props[param.Name!] = propSchema;

                // A parameter is required only if it has no default and its declared type is not
                // generic. Both int? (Nullable<int>) and List<string> therefore stay optional even
                // without a default.
                if (!param.HasDefaultValue && !param.ParameterType.IsGenericType)
                    required.Add(param.Name!);
            }

            var inputSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = props
            };
            // The "required" key is left out entirely when no parameter is required.
            if (required.Count > 0)
                inputSchema["required"] = required;

            var toolDef = new JsonObject
            {
                ["name"] = name,
                ["description"] = desc,
                ["inputSchema"] = inputSchema
            };
            toolsArray.Add(toolDef);

            // A repeated name, such as from an overload or from Foo beside FooAsync, replaces the
            // earlier table entry, while toolsArray keeps both definitions.
            _tools[name] = (method, toolDef);

            // Build OpenAPI paths entry
            var pathItem = new JsonObject
            {
                ["post"] = new JsonObject
                {
                    ["summary"] = desc,
                    ["operationId"] = name,
                    ["requestBody"] = new JsonObject
                    {
                        ["required"] = true,
                        ["content"] = new JsonObject
                        {
                            ["application/json"] = new JsonObject
                            {
                                ["schema"] = inputSchema.DeepClone()
                            }
                        }
                    },
                    ["responses"] = new JsonObject
                    {
                        ["200"] = new JsonObject { ["description"] = "OK" }
                    }
                }
            };
            // Each tool gets POST /api/tools/{name}, the same route HandleRequestAsync and
            // HandleTcpClientAsync serve. The request body schema is a deep clone because a
            // JsonNode can have only one parent.
            paths[$"/api/tools/{name}"] = pathItem;
        }

        // Serializing the anonymous wrapper yields {"tools":[...]}. tools/list splices this into
        // its result unchanged.
        _toolsListJson = JsonSerializer.Serialize(new { tools = toolsArray });

        // Build full OpenAPI 3.0.1 spec
        _openApiJson = new JsonObject
        {
            ["openapi"] = "3.0.1",
            ["info"] = new JsonObject
            {
                ["title"] = "IxviVex API",
                ["version"] = "1.0.9"
            },
            ["servers"] = new JsonArray
            {
                new JsonObject { ["url"] = $"http://127.0.0.1:{Port}" }
            },
            ["paths"] = paths
        }.ToJsonString();
    }

    // ========== HTTP handler ==========

    private async Task ListenLoopAsync(CancellationToken ct)
    {
        // Ends when Stop cancels the token or the listener stops listening.
        while (!ct.IsCancellationRequested && _listener?.IsListening == true)
        {
            try
            {
                // While no request arrives this await blocks. Stop makes it throw, and the filter
                // below turns that into a break.
                var ctx = await _listener.GetContextAsync().ConfigureAwait(false);
                // Each request runs on its own task, so a slow tool or a long-lived SSE stream
                // never delays accepting the next connection.
                _ = Task.Run(() => HandleRequestAsync(ctx, ct), ct);
            }
            catch when (ct.IsCancellationRequested) { break; }
            catch { }
        }
    }

    /// <summary>
    /// Checks the Origin header, answers OPTIONS, then routes by method and path: SSE streams,
    /// JSON-RPC messages, the OpenAPI document and per-tool POSTs. Every other request gets the
    /// info document. Exceptions thrown while routing become a 500 with the message in JSON.
    /// </summary>
    private async Task HandleRequestAsync(HttpListenerContext ctx, CancellationToken ct)
    {
        var req = ctx.Request;
        var res = ctx.Response;

        // A browser names the page that sends a request; only pages on this PC may call the tools.
        if (!IsLocalOrigin(req.Headers["Origin"]))
        {
            // The response is closed without a body and the request is not routed further.
            res.StatusCode = 403;
            res.Close();
            return;
        }

        // CORS preflight is answered with 204 and no extra headers.
        if (req.HttpMethod == "OPTIONS")
        {
            res.StatusCode = 204;
            res.Close();
            return;
        }

        // Trailing slashes are dropped, so "/sse/" matches "/sse". The root "/" becomes "" and
        // falls through to the info document.
        var path = req.Url?.AbsolutePath.TrimEnd('/') ?? "";

        try
        {
            // ── SSE endpoint ──────────────────────────────────────────────
            if (req.HttpMethod == "GET" && (path == "/sse" || path == "/mcp/sse" || path == "/mcp"))
            {
                // Headers must be set before the first write to OutputStream, which sends them.
                res.ContentType = "text/event-stream";
                res.Headers.Add("Cache-Control", "no-cache");
                res.Headers.Add("Connection", "keep-alive");

                // AutoFlush pushes each event to the client at once. The writer owns the response
                // stream until the finally block disposes it.
                var writer = new StreamWriter(res.OutputStream, Encoding.UTF8) { AutoFlush = true };
                // Registered so that SendJsonRpcResponseAsync copies JSON-RPC replies into this
                // stream.
                _sseWriters.TryAdd(writer, 0);
                try
                {
                    // On "/sse" and "/mcp/sse" the first event tells the client which URL to POST
                    // messages to. A stream opened on "/mcp" gets no endpoint event.
                    if (path != "/mcp")
                    {
                        await writer.WriteAsync($"event: endpoint\ndata: http://127.0.0.1:{Port}/message\n\n");
                    }
                    // A comment line is sent every 15 seconds to keep the connection open. When
                    // the client leaves, a write throws, and the empty catch ends the stream.
                    while (!ct.IsCancellationRequested)
                    {
                        await Task.Delay(15000, ct);
                        await writer.WriteAsync(": ping\n\n");
                    }
                }
                catch { }
                finally
                {
                    // Removed before disposal so that no broadcast picks up a writer that is being
                    // disposed.
                    _sseWriters.TryRemove(writer, out _);
                    try { writer.Dispose(); } catch { }
                }
                return;
            }

            // ── JSON-RPC message endpoint ─────────────────────────────────
            if (req.HttpMethod == "POST" && (path == "/message" || path == "/mcp/message" || path == "/mcp"))
            {
                // The body is read whole. ProcessJsonRpcAsync expects one JSON-RPC object, not a
                // batch array.
                using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
                var body = await reader.ReadToEndAsync(ct);
                // A null result means a notification (a message without an id), which gets 202 and
                // no body.
                var jsonRpc = await ProcessJsonRpcAsync(body, ct);

                if (jsonRpc == null)
                {
                    res.StatusCode = 202;
                    res.Close();
                    return;
                }

                // Replies to this request, then copies the reply to open SSE streams in the
                // background.
                await SendJsonRpcResponseAsync(res, jsonRpc);
                return;
            }

            // The document was cached by BuildToolSchemas and is only read here.
            if (req.HttpMethod == "GET" && path == "/openapi.json")
            {
                await SendJsonAsync(res, _openApiJson);
                return;
            }

            if (req.HttpMethod == "POST" && path.StartsWith("/api/tools/"))
            {
                // For example "/api/tools/GetViews" gives "GetViews"; the table lookup ignores
                // case.
                var toolName = path["/api/tools/".Length..];
                using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
                var body = await reader.ReadToEndAsync(ct);
                // An empty body counts as {}. Invalid JSON throws and is answered with a 500 by
                // the catch below.
                using var argsDoc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                var args = argsDoc.RootElement;
                // Answered with status 200 even when the result JSON carries an error, because the
                // error is reported inside the body.
                var resultJson = await ExecuteToolAsync(toolName, args, ct);
                await SendJsonAsync(res, resultJson);
                return;
            }

            // ── Info / health-check ───────────────────────────────────────
            var info = JsonSerializer.Serialize(new
            {
                status = "online",
                port = Port,
                engine = "IxviVex",
                mcp_sse = $"http://127.0.0.1:{Port}/sse",
                openapi = $"http://127.0.0.1:{Port}/openapi.json"
            });
            // Any other method or path, including "/" and unknown GET routes, returns this status
            // document.
            await SendJsonAsync(res, info);
        }
        catch (Exception ex)
        {
            // ex.Message is sent to the client as the JSON "error" value.
            res.StatusCode = 500;
            await SendJsonAsync(res, JsonSerializer.Serialize(new { error = ex.Message }));
        }
    }

    /// <summary>
    /// Looks up the tool, builds the argument array by converting each JSON property to its
    /// parameter's type, invokes the static method with a timeout token and returns its JSON
    /// string. Every failure is returned as a JSON error string rather than thrown.
    /// </summary>
    private async Task<string> ExecuteToolAsync(string toolName, JsonElement arguments, CancellationToken ct)
    {
        // This error has no "success" field, so tools/call reports isError false for an unknown
        // tool.
        if (!_tools.TryGetValue(toolName, out var toolInfo))
        {
            return JsonSerializer.Serialize(new { error = $"Unknown tool '{toolName}'." });
        }

        var method = toolInfo.Method;
        var parameters = method.GetParameters();
        // One slot per parameter, including CancellationToken parameters, to match the order
        // Invoke expects.
        var args = new object?[parameters.Length];

        for (int i = 0; i < parameters.Length; i++)
        {
            var param = parameters[i];
            // The request token is a placeholder; the loop after the timeout source is created
            // swaps in the linked timeout token.
            if (param.ParameterType == typeof(CancellationToken))
            {
                args[i] = ct;
                continue;
            }

            JsonElement argValue = default;
            bool hasArg = false;
            
            // Arguments are looked up only in a JSON object. An array or scalar leaves every
            // parameter at its default.
            if (arguments.ValueKind == JsonValueKind.Object)
            {
                // An exact, case-sensitive name match is tried first.
                if (arguments.TryGetProperty(param.Name!, out var val))
                {
                    argValue = val;
                    hasArg = true;
                }
                else
                {
                    // If that fails, names are compared ignoring case and underscores, and the
                    // first match wins. For example "element_id" loses its underscore, becomes
                    // "elementid" and matches parameter "elementId".
                    foreach (var prop in arguments.EnumerateObject())
                    {
                        if (string.Equals(prop.Name, param.Name!, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(prop.Name.Replace("_", ""), param.Name!, StringComparison.OrdinalIgnoreCase))
                        {
                            argValue = prop.Value;
                            hasArg = true;
                            break;
                        }
                    }
                }
            }

            // A missing argument, or an explicit JSON null, takes the default path below.
            if (hasArg && argValue.ValueKind != JsonValueKind.Null && argValue.ValueKind != JsonValueKind.Undefined)
            {
                try
                {
                    // Nullable parameters are converted as their underlying type. The boxed value
                    // then fits an int? slot the same way it fits an int slot.
                    var targetType = Nullable.GetUnderlyingType(param.ParameterType) ?? param.ParameterType;
                    
                    if (targetType == typeof(string))
                    {
                        // A non-string JSON value is passed as its raw text, so 42 becomes "42"
                        // and {"a":1} becomes "{\"a\":1}".
                        args[i] = argValue.ValueKind == JsonValueKind.String ? argValue.GetString() : argValue.GetRawText();
                    }
                    else if (targetType.IsEnum)
                    {
                        // Raw text is trimmed of quotes and spaces, so a number such as 2 arrives
                        // as "2".
                        string? valStr = argValue.ValueKind == JsonValueKind.String ? argValue.GetString() ?? "" : argValue.GetRawText().Trim('"', ' ');
                        
                        // Names match ignoring case, so "front" parses to a member named Front.
                        // Numeric text is also accepted.
                        if (Enum.TryParse(targetType, valStr, ignoreCase: true, out var parsed))
                        {
                            args[i] = parsed;
                        }
                        else if (int.TryParse(valStr, out var intVal))
                        {
                            args[i] = Enum.ToObject(targetType, intVal);
                        }
                        else
                        {
                            // An unparseable value falls back to the declared default, or to the
                            // enum's zero value.
                            args[i] = param.HasDefaultValue ? param.DefaultValue : Activator.CreateInstance(targetType);
                        }
                    }
                    else if (targetType == typeof(bool))
                    {
                        // Accepts true/false, or strings that bool.TryParse accepts such as
                        // "True". Other input, such as 1, falls back to the default.
                        if (argValue.ValueKind == JsonValueKind.True) args[i] = true;
                        else if (argValue.ValueKind == JsonValueKind.False) args[i] = false;
                        else if (argValue.ValueKind == JsonValueKind.String && bool.TryParse(argValue.GetString(), out var b)) args[i] = b;
                        else args[i] = param.HasDefaultValue ? param.DefaultValue : false;
                    }
                    else if (targetType == typeof(long))
                    {
                        // A string such as "12" parses to 12. A number that does not fit, such as
                        // 3.5, makes GetString throw on a number element, so the outer catch
                        // applies the default.
                        if (argValue.ValueKind == JsonValueKind.Number && argValue.TryGetInt64(out var l)) args[i] = l;
                        else if (long.TryParse(argValue.GetString(), out var parsed)) args[i] = parsed;
                        else args[i] = param.HasDefaultValue ? param.DefaultValue : 0L;
                    }
                    else if (targetType == typeof(int))
                    {
                        // As with long: 7 or "7" give 7, while 7.5 fails TryGetInt32, GetString
                        // then throws on a number element, and the catch supplies the default.
                        if (argValue.ValueKind == JsonValueKind.Number && argValue.TryGetInt32(out var integer)) args[i] = integer;
                        else if (int.TryParse(argValue.GetString(), out var parsed)) args[i] = parsed;
                        else args[i] = param.HasDefaultValue ? param.DefaultValue : 0;
                    }
                    else if (targetType == typeof(float))
                    {
                        // String input is parsed with the current culture, so whether "1.5" or
                        // "1,5" is accepted depends on it.
                        if (argValue.ValueKind == JsonValueKind.Number && argValue.TryGetSingle(out var f)) args[i] = f;
                        else if (float.TryParse(argValue.GetString(), out var parsed)) args[i] = parsed;
                        else args[i] = param.HasDefaultValue ? param.DefaultValue : 0f;
                    }
                    else if (targetType == typeof(double))
                    {
                        if (argValue.ValueKind == JsonValueKind.Number && argValue.TryGetDouble(out var d)) args[i] = d;
                        else if (double.TryParse(argValue.GetString(), out var parsed)) args[i] = parsed;
                        else args[i] = param.HasDefaultValue ? param.DefaultValue : 0.0;
                    }
                    else
                    {
                        // For complex object, try JsonSerializer fallback
                        args[i] = JsonSerializer.Deserialize(argValue.GetRawText(), param.ParameterType, McpJsonOptions);
                    }
                }
                catch (Exception)
                {
                    // Any conversion failure, including a failed deserialization of a complex
                    // type, ends here. The declared default is used if there is one, else zero for
                    // non-nullable value types and null for reference and nullable types.
                    args[i] = param.HasDefaultValue ? param.DefaultValue : (param.ParameterType.IsValueType && Nullable.GetUnderlyingType(param.ParameterType) == null ? Activator.CreateInstance(param.ParameterType) : null);
                }
            }
            else
            {
                // A missing argument follows the same rule, so an absent int with no default
                // becomes 0 and an absent string becomes null.
                args[i] = param.HasDefaultValue ? param.DefaultValue : (param.ParameterType.IsValueType && Nullable.GetUnderlyingType(param.ParameterType) == null ? Activator.CreateInstance(param.ParameterType) : null);
            }
        }

        // Create a linked cancellation source that enforces a 25-second timeout on the Revit tool operation.
        CancellationTokenSource? timeoutCts = null;
        try
        {
            // Linked, so either the request's cancellation or the 25-second limit cancels the
            // token the tool receives.
            timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(25.0));

            // Pass the timeout token to the CancellationToken parameter
            for (int i = 0; i < parameters.Length; i++)
            {
                // Every CancellationToken parameter receives the timeout token, replacing the
                // request token set earlier.
                if (parameters[i].ParameterType == typeof(CancellationToken))
                {
                    args[i] = timeoutCts.Token;
                }
            }

            // The null target means only static methods can be invoked. An exception thrown
            // synchronously is wrapped in TargetInvocationException and unwrapped in the catch.
            var result = method.Invoke(null, args);

            // Only a Task<string> result is awaited. Any other return type, including a plain
            // string, gives "Execution failed.".
            if (result is Task<string> task)
            {
                // Timeout task bound to the local cancellation token
                var timeoutTask = Task.Delay(Timeout.InfiniteTimeSpan, timeoutCts.Token);

                // timeoutTask ends, as cancelled, at 25 seconds or when the request token is
                // cancelled, whichever comes first. Either way the tool loses the race.
                var completed = await Task.WhenAny(task, timeoutTask).ConfigureAwait(false);
                if (completed == task)
                {
                    // Disposed here and set to null so the finally block does not dispose it a
                    // second time.
                    timeoutCts.Dispose();
                    timeoutCts = null; // Dispose no longer required
                    // Awaiting the finished task rethrows a fault from the tool, so the catch
                    // below reports its message.
                    return await task.ConfigureAwait(false);
                }
                else
                {
                    // Revit did not respond in time (e.g. busy with a modal dialog).
                    // Dispose of the cancellation source once the tool task finishes and return an explanatory error.
                    var localCts = timeoutCts;
                    // The tool may still be running and checking the token. The source is
                    // therefore handed to a continuation and disposed only when the tool task
                    // finishes; clearing the field keeps finally from disposing it early.
                    timeoutCts = null;
                    _ = task.ContinueWith(_ => localCts.Dispose(), TaskScheduler.Default);

                    return JsonSerializer.Serialize(new
                    {
                        success = false,
                        error = "Revit did not respond within 25 seconds. Please ensure Revit has a model open, no modal dialog is displayed, and Revit is in the Idle state."
                    });
                }
            }

            // Reached when the method returned something other than Task<string>.
            return JsonSerializer.Serialize(new { error = "Execution failed." });
        }
        catch (Exception ex)
        {
            // For example, an ArgumentException thrown inside the tool reaches here wrapped. Its
            // own message is reported, not the wrapper's.
            var inner = (ex is System.Reflection.TargetInvocationException tie && tie.InnerException != null) ? tie.InnerException : ex;
            return JsonSerializer.Serialize(new { success = false, error = inner.Message });
        }
        finally
        {
            // Disposes the source only on paths that did not already hand it off or dispose it.
            timeoutCts?.Dispose();
        }
    }

    /// <summary>
    /// Writes the HTTP reply first, then copies the same JSON-RPC text to every registered SSE
    /// writer as an "event: message". The caller does not wait for the copying.
    /// </summary>
    private async Task SendJsonRpcResponseAsync(HttpListenerResponse res, string jsonRpc)
    {
        await SendJsonAsync(res, jsonRpc);

        // Send to SSE clients in the background with a safety timeout to prevent
        // dead/stale SSE clients from blocking the tool invocation response.
        _ = Task.Run(async () =>
        {
            var staleWriters = new List<StreamWriter>();
            // Enumerating a ConcurrentDictionary while other tasks add or remove writers does not
            // throw.
            foreach (var writer in _sseWriters.Keys)
            {
                try
                {
                    // Waits at most 2 seconds per writer. WaitAsync stops the wait, not the write
                    // itself.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await writer.WriteAsync($"event: message\ndata: {jsonRpc}\n\n").WaitAsync(cts.Token);
                }
                catch
                {
                    // A writer that fails or exceeds 2 seconds is treated as closed.
                    staleWriters.Add(writer);
                }
            }

            // Stale writers are removed after the loop rather than during it. Their own request
            // tasks may also remove them, and TryRemove tolerates that.
            foreach (var w in staleWriters)
            {
                _sseWriters.TryRemove(w, out _);
                try { w.Dispose(); } catch { }
            }
        });
    }

    private static bool IsLocalOrigin(string? origin) =>
        origin == null || (Uri.TryCreate(origin, UriKind.Absolute, out var uri) && uri.IsLoopback);

    /// <summary>
    /// Content length is set from the UTF-8 byte count before writing. Close then ends the
    /// response, so nothing can be written afterwards.
    /// </summary>
    private static async Task SendJsonAsync(HttpListenerResponse res, string json)
    {
        res.ContentType = "application/json";
        var bytes = Encoding.UTF8.GetBytes(json);
        res.ContentLength64 = bytes.Length;
        await res.OutputStream.WriteAsync(bytes);
        res.Close();
    }

    private async Task<string?> ProcessJsonRpcAsync(string body, CancellationToken ct)
    {
        // Invalid JSON throws to the caller: a 500 on the HttpListener path, and a closed
        // connection on the TCP path.
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        // A numeric id is read as long and a string id as text. A JSON null id yields null and is
        // treated as a notification.
        var id = root.TryGetProperty("id", out var idElem)
            ? (idElem.ValueKind == JsonValueKind.Number ? (object)idElem.GetInt64() : idElem.GetString())
            : null;
        // A message without "method" throws KeyNotFoundException, which propagates like invalid
        // JSON.
        var method = root.GetProperty("method").GetString() ?? "";

        // The id check comes before method dispatch, so any notification, such as
        // "notifications/initialized", returns null whatever its method.
        if (id == null) return null;

        // Answers the handshake with a fixed protocol version, a tools capability and instruction
        // text for the client.
        if (method == "initialize")
        {
            return JsonSerializer.Serialize(new
            {
                jsonrpc = "2.0",
                id,
                result = new
                {
                    protocolVersion = "2024-11-05",
                    capabilities = new { tools = new { } },
                    serverInfo = new { name = "IxviVex", version = "1.0.9" },
                    instructions = "You are directly connected to Autodesk Revit via IxviVex. Whenever the user requests any action (dimension pipes or elements with DimensionElements, inspect families or types with GetAvailableTypes, copy properties between families or types with CopyFamilyProperties, color-code elements by parameter or heatmap with ColorElementsByParameter, renumber/rename elements or sheets, place views on sheets, check sheets/views, change theme, create/modify elements, apply tags, resolve tag clashes, change colors, adjust parameters, or inspect model elements), you MUST execute the corresponding Revit tool immediately. Do not answer with manual steps or hypothetical code when a tool exists. Only report real tool output without hallucinating IDs or dimensions."
                }
            });
        }

        if (method == "tools/list")
        {
            // The cached tools JSON is spliced in as raw text. id is serialized so that a string
            // id stays quoted and a numeric id does not.
            return $"{{\"jsonrpc\":\"2.0\",\"id\":{JsonSerializer.Serialize(id)},\"result\":{_toolsListJson}}}";
        }

        if (method == "tools/call")
        {
            // A missing "params" or "name" throws, like a missing method.
            var callParams = root.GetProperty("params");
            var toolName = callParams.GetProperty("name").GetString() ?? "";
            // The using keeps the empty document alive until after ExecuteToolAsync, because
            // arguments may point into it.
            using var emptyArguments = JsonDocument.Parse("{}");
            var arguments = callParams.TryGetProperty("arguments", out var argsElem) ? argsElem : emptyArguments.RootElement;

            var resultJson = await ExecuteToolAsync(toolName, arguments, ct);

            // isError is true when the text "success":false appears anywhere in the result,
            // ignoring case. The raw result JSON is returned as a single text content item.
            return JsonSerializer.Serialize(new
            {
                jsonrpc = "2.0",
                id,
                result = new
                {
                    isError = resultJson.Contains("\"success\":false", StringComparison.OrdinalIgnoreCase),
                    content = new[] { new { type = "text", text = resultJson } }
                }
            });
        }

        if (method == "ping")
        {
            // Answered with an empty result.
            return JsonSerializer.Serialize(new { jsonrpc = "2.0", id, result = new { } });
        }

        // Any other method gets JSON-RPC error code -32601.
        return JsonSerializer.Serialize(new
        {
            jsonrpc = "2.0",
            id,
            error = new { code = -32601, message = $"Method '{method}' not found." }
        });
    }

    // ========== Raw TCP fallback (HTTP, used when HttpListener cannot start) ==========

    private async Task TcpListenLoopAsync(CancellationToken ct)
    {
        // Ends when the token is cancelled or Stop clears _tcpListener.
        while (!ct.IsCancellationRequested && _tcpListener != null)
        {
            try
            {
                // Passing ct makes the accept throw when Stop cancels, and the filter below turns
                // that into a break.
                var client = await _tcpListener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
                // Each connection runs on its own task, so a long SSE stream does not block
                // accepting the next client.
                _ = Task.Run(() => HandleTcpClientAsync(client, ct), ct);
            }
            catch when (ct.IsCancellationRequested) { break; }
            catch { }
        }
    }

    /// <summary>
    /// Handles one HTTP request per connection: the request line and headers, the Origin check,
    /// then the same routes as HandleRequestAsync. The connection closes when the client is
    /// disposed.
    /// </summary>
    private async Task HandleTcpClientAsync(TcpClient client, CancellationToken ct)
    {
        using (client)
        {
            try
            {
                using var stream = client.GetStream();
                // leaveOpen keeps the reader and writer from closing the stream. The stream is
                // disposed by its own using, after both of them.
                using var reader = new StreamReader(stream, Encoding.UTF8, leaveOpen: true);
                // UTF8Encoding(false) writes no byte-order mark, so the status line is the first
                // thing on the wire. -1 selects the default buffer size.
                using var writer = new StreamWriter(stream, new UTF8Encoding(false), -1, leaveOpen: true) { AutoFlush = true };

                // Read request line
                var requestLine = await reader.ReadLineAsync(ct);
                // A connection closed before sending anything is dropped without a reply.
                if (string.IsNullOrWhiteSpace(requestLine)) return;

                // For example "POST /mcp?x=1 HTTP/1.1" gives method "POST" and path "/mcp". The
                // query is cut off and trailing slashes are trimmed.
                var parts = requestLine.Split(' ');
                if (parts.Length < 2) return;

                var httpMethod = parts[0].ToUpperInvariant();
                var rawUrl = parts[1];
                var queryStart = rawUrl.IndexOf('?');
                var path = (queryStart >= 0 ? rawUrl[..queryStart] : rawUrl).TrimEnd('/');

                // Read headers to get Content-Length
                int contentLength = 0;
                string? origin = null;
                string? headerLine;
                // Headers are read up to the blank line. An unparseable Content-Length leaves
                // contentLength at 0, so no body is read.
                while (!string.IsNullOrEmpty(headerLine = await reader.ReadLineAsync(ct)))
                {
                    if (headerLine.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        int.TryParse(headerLine["Content-Length:".Length..].Trim(), out contentLength);
                    if (headerLine.StartsWith("Origin:", StringComparison.OrdinalIgnoreCase))
                        origin = headerLine["Origin:".Length..].Trim();
                }

                // The same Origin rule as the HttpListener path, using the header value collected
                // above.
                if (!IsLocalOrigin(origin))
                {
                    await writer.WriteAsync("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n");
                    return;
                }

                // ── OPTIONS (CORS preflight) ───────────────────────────────
                if (httpMethod == "OPTIONS")
                {
                    // CORS preflight gets 204 with no extra headers.
                    await writer.WriteAsync("HTTP/1.1 204 No Content\r\nContent-Length: 0\r\n\r\n");
                    return;
                }

                // ── GET /sse ──────────────────────────────
                if (httpMethod == "GET" && (path == "/sse" || path == "/mcp/sse" || path == "/mcp"))
                {
                    // No Content-Length is sent, so the stream runs until the connection closes.
                    await writer.WriteAsync("HTTP/1.1 200 OK\r\nContent-Type: text/event-stream\r\nCache-Control: no-cache\r\nConnection: keep-alive\r\n\r\n");
                    if (path != "/mcp")
                    {
                        await writer.WriteAsync($"event: endpoint\ndata: http://127.0.0.1:{Port}/message\n\n");
                    }
                    // The same writer set is used by SendJsonRpcResponseAsync. The TCP POST
                    // handler below writes its replies directly to its own connection.
                    _sseWriters.TryAdd(writer, 0);
                    try
                    {
                        // Connected reflects the last socket operation, so a client that has gone
                        // is usually detected when the next ping write throws.
                        while (!ct.IsCancellationRequested && client.Connected)
                        {
                            await Task.Delay(15000, ct);
                            await writer.WriteAsync(": ping\n\n");
                        }
                    }
                    catch { }
                    finally { _sseWriters.TryRemove(writer, out _); }
                    return;
                }

                // ── POST message ──────────────────────────────────
                var body = "";
                // The body is read after the SSE check because GET streams have none.
                if (contentLength > 0)
                {
                    // Read exactly Content-Length bytes of body
                    var buffer = new char[contentLength];
                    int charsRead = 0;
                    int bytesRead = 0;
                    // Content-Length counts bytes while the reader returns chars, so both counts
                    // bound the loop. For example, "é" followed by 8 ASCII letters is 9 chars but
                    // 10 bytes, so with Content-Length 10 the loop stops after 9 chars.
                    while (bytesRead < contentLength && charsRead < contentLength)
                    {
                        // Asks for no more chars than bytes remain, so it never reads past the
                        // body into data that is not there.
                        var read = await reader.ReadAsync(buffer, charsRead, Math.Min(contentLength - bytesRead, contentLength - charsRead));
                        if (read <= 0) break;
                        // Each chunk is converted back to its UTF-8 byte count so it can be
                        // compared with Content-Length.
                        bytesRead += Encoding.UTF8.GetByteCount(buffer, charsRead, read);
                        charsRead += read;
                    }
                    // Only the chars actually read are kept. A short read, where the client closed
                    // early, leaves a shorter body.
                    body = new string(buffer, 0, charsRead);
                }

                if (httpMethod == "POST" && (path == "/message" || path == "/mcp/message" || path == "/mcp"))
                {
                    // As on the HttpListener path, a null result is a notification and gets 202
                    // with no body.
                    var result = await ProcessJsonRpcAsync(body, ct);

                    if (result == null)
                    {
                        await writer.WriteAsync("HTTP/1.1 202 Accepted\r\nContent-Length: 0\r\n\r\n");
                        return;
                    }

                    // Content-Length must be the UTF-8 byte count, not result.Length. The writer
                    // encodes the body as UTF-8 too, so the two agree.
                    var responseBytes = Encoding.UTF8.GetBytes(result);
                    await writer.WriteAsync($"HTTP/1.1 200 OK\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {responseBytes.Length}\r\n\r\n{result}");
                    return;
                }

                if (httpMethod == "GET" && path == "/openapi.json")
                {
                    // The same byte-count rule applies to the cached OpenAPI text.
                    var openApiBytes = Encoding.UTF8.GetBytes(_openApiJson);
                    await writer.WriteAsync($"HTTP/1.1 200 OK\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {openApiBytes.Length}\r\n\r\n{_openApiJson}");
                    return;
                }

                if (httpMethod == "POST" && path.StartsWith("/api/tools/"))
                {
                    var toolName = path["/api/tools/".Length..];
                    // An empty body counts as {}. Invalid JSON throws into the outer catch, which
                    // closes the connection with no reply.
                    using var argsDoc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                    var args = argsDoc.RootElement;
                    // The tool result is sent with status 200 even when it reports an error.
                    var resultJson = await ExecuteToolAsync(toolName, args, ct);
                    var toolResultBytes = Encoding.UTF8.GetBytes(resultJson);
                    await writer.WriteAsync($"HTTP/1.1 200 OK\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {toolResultBytes.Length}\r\n\r\n{resultJson}");
                    return;
                }

                // ── Info ──────────────────────────────────────────
                var info = JsonSerializer.Serialize(new
                {
                    status = "online",
                    port = Port,
                    engine = "IxviVex",
                    mcp_sse = $"http://127.0.0.1:{Port}/sse",
                    openapi = $"http://127.0.0.1:{Port}/openapi.json"
                });
                // Any unmatched method or path gets this status document, as on the HttpListener
                // path.
                var infoBytes = Encoding.UTF8.GetBytes(info);
                await writer.WriteAsync($"HTTP/1.1 200 OK\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {infoBytes.Length}\r\n\r\n{info}");
            }
            catch { }
        }
    }
}
