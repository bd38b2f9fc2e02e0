using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using IxviVex.AI.Models;
using IxviVex.AI.Services;
using IxviVex.AI.Storage;
using Xunit;

namespace IxviVex.Tests;

/// <summary>AIProviderClient's model list, connection test and chat in each provider's wire format.</summary>
public sealed class ProviderTests(StandIn standIn) : IClassFixture<StandIn>
{
    [Theory]
    [InlineData(AIProvider.OpenAI, "gpt-4o", "gpt-4o gpt-4o-mini")]
    [InlineData(AIProvider.Claude, "claude-haiku-4-5", "claude-haiku-4-5 claude-sonnet-4-5")]
    [InlineData(AIProvider.Gemini, "models/gemini-2.5-flash", "models/gemini-2.5-flash models/gemini-2.5-pro")]
    [InlineData(AIProvider.Ollama, "qwen3:8b", "llama3.2:latest qwen3:8b")]
    [InlineData(AIProvider.OpenRouter, "openai/gpt-4o", "anthropic/claude-sonnet-4.5 openai/gpt-4o")]
    public async Task EachProviderListsModelsPassesTheConnectionTestAndChats(AIProvider provider, string model, string modelIds)
    {
        var client = new AIProviderClient(provider, standIn.KeyFor(provider), standIn.Endpoint(provider));

        // Gemini's embedding model cannot generate content and is left out of the list.
        Assert.Equal(modelIds.Split(' '), (await client.GetModelsAsync()).Select(m => m.Id));
        await client.TestConnectionAsync(model);
        AIChatResponse reply = await client.SendChatAsync(model,
            [AIChatMessage.User("hello"), AIChatMessage.Assistant("hi"), AIChatMessage.User("tell me about levels")]);

        Assert.Equal("Stand-in reply to: tell me about levels", reply.Text);
        // The stand-in counts words: six sent, seven in its reply.
        Assert.Equal(new AIChatTokenUsage(6, 7), reply.TokenUsage);
    }

    [Theory]
    [InlineData(AIProvider.OpenAI, "gpt-5-nope")]
    [InlineData(AIProvider.Claude, "claude-nope")]
    [InlineData(AIProvider.Gemini, "models/gemini-nope")]
    [InlineData(AIProvider.Ollama, "nope:latest")]
    [InlineData(AIProvider.OpenRouter, "nope/model")]
    public async Task AWrongKeyAndAnUnlistedModelComeBackAsTheProvidersStatus(AIProvider provider, string unknownModel)
    {
        var client = new AIProviderClient(provider, standIn.KeyFor(provider), standIn.Endpoint(provider));
        var notFound = await Assert.ThrowsAsync<HttpRequestException>(() => client.SendChatAsync(unknownModel, [AIChatMessage.User("hello")]));
        Assert.Equal(HttpStatusCode.NotFound, notFound.StatusCode);
        Assert.Contains(unknownModel, notFound.Message);

        // Ollama takes no key.
        if (provider == AIProvider.Ollama) return;
        var wrongKey = new AIProviderClient(provider, "wrong-key", standIn.Endpoint(provider));
        var unauthorized = await Assert.ThrowsAsync<HttpRequestException>(() => wrongKey.GetModelsAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, unauthorized.StatusCode);
        // OpenAI's refusal quotes the key it was sent; the client hides it.
        Assert.DoesNotContain("wrong-key", unauthorized.Message);
    }

    [Theory]
    [InlineData(AIProvider.OpenAI, "http://localhost:8443/openai")]
    [InlineData(AIProvider.Ollama, "http://ollama.example:11434")]
    public void HostedProvidersNeedHttpsAndOllamaALoopbackHost(AIProvider provider, string endpoint) =>
        Assert.Throws<ArgumentException>(() => new AIProviderClient(provider, StandIn.Key, endpoint));
}

/// <summary>
/// Runs stubs/AIProviderStandIn (built with the tests) on free loopback ports for a test class that
/// talks to the providers, and points each provider's saved settings at it.
/// </summary>
public sealed class StandIn : IDisposable
{
    public const string Key = "test-key";
    private readonly Process _process;
    private readonly int _httpsPort = FreePort();
    private readonly int _ollamaPort = FreePort();

    /// <summary>The stand-in's request lines ("POST /path 200 in=N out=M") since the last TakeLog.</summary>
    private readonly ConcurrentQueue<string> _log = new();

    public StandIn()
    {
        string dll = Path.Combine(RepositoryRoot, "stubs", "AIProviderStandIn", "bin",
            new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net8.0", "AIProviderStandIn.dll");
        var start = new ProcessStartInfo(Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? Environment.ProcessPath! : "dotnet")
        {
            RedirectStandardOutput = true,
            ArgumentList = { dll, "--key", Key, "--port", _httpsPort.ToString(), "--ollama-port", _ollamaPort.ToString() }
        };
        _process = Process.Start(start)!;
        var ready = new TaskCompletionSource();
        _process.OutputDataReceived += (_, line) =>
        {
            if (line.Data?.StartsWith("AIProviderStandIn ready", StringComparison.Ordinal) == true) ready.TrySetResult();
            else if (line.Data is not null) _log.Enqueue(line.Data);
        };
        _process.BeginOutputReadLine();
        if (!ready.Task.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException("AIProviderStandIn did not start from " + dll);
    }

    public static string RepositoryRoot { get; } = FindRepositoryRoot();

    public string KeyFor(AIProvider provider) => provider == AIProvider.Ollama ? "" : Key;

    /// <summary>What a user types as the provider's endpoint in AI Connector Settings.</summary>
    public string Endpoint(AIProvider provider) => provider == AIProvider.Ollama
        ? $"http://127.0.0.1:{_ollamaPort}"
        : $"https://localhost:{_httpsPort}/{provider.ToString().ToLowerInvariant()}";

    /// <summary>Saves the provider, model, endpoint and key as the settings window does.</summary>
    public void Use(AIProvider provider, string model)
    {
        AIConnectionSettings settings = AISettingsStore.Load();
        settings.Provider = provider;
        settings.SetProfile(new AIProviderProfile { Provider = provider, ModelId = model, Endpoint = Endpoint(provider) });
        AISettingsStore.Save(settings);
        if (provider != AIProvider.Ollama) AISettingsStore.SaveApiKey(provider, Key);
    }

    /// <summary>Takes the request lines logged since the last call, waiting a while for at least the count given.</summary>
    public List<string> TakeLog(int atLeast = 0)
    {
        var lines = new List<string>();
        DateTime deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            while (_log.TryDequeue(out string? line)) lines.Add(line);
            if (lines.Count >= atLeast || DateTime.UtcNow > deadline) return lines;
            Thread.Sleep(20);
        }
    }

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }

    /// <summary>
    /// .NET on Linux reads SSL_CERT_FILE through OpenSSL's own getenv, so the managed environment is
    /// not enough: it is set in the native one before the first HTTPS call. The default certificate
    /// folder still supplies the system's certificates.
    /// </summary>
    [ModuleInitializer]
    internal static void TrustTheStandInCertificate()
    {
        if (OperatingSystem.IsLinux())
            setenv("SSL_CERT_FILE", Path.Combine(RepositoryRoot, "stubs", "AIProviderStandIn", "localhost.pem"), 1);
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    private static string FindRepositoryRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "IxviVex.slnx"))) folder = folder.Parent!;
        return folder.FullName;
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
