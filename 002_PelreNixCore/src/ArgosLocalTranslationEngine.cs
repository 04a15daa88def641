using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace PelreNix.Core;

/// <summary>
/// The offline Argos EN→TR model. It runs argos_server.py under the bundled Python, started on the
/// first line and kept for the next ones, with sitePackagesDir on its module path. Each request is
/// one JSON line on standard input and each answer one JSON line on standard output; one request
/// is in flight at a time. Disposal ends the process.
/// </summary>
public sealed class ArgosLocalTranslationEngine(string pythonPath, string scriptPath, string sitePackagesDir)
    : ITranslationEngine, IAsyncDisposable
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Process? _process;
    private Task<string?>? _owedReply;

    public string Name => "Argos Local EN→TR";

    public async Task<string> TranslateAsync(string source, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_process is not { HasExited: false })
            {
                _process?.Dispose();
                _process = Start();
                _owedReply = null;
            }
            // A cancelled request keeps the server; its reply is read and dropped before this
            // request is written, so it cannot answer this one.
            if (_owedReply is { } owed)
            {
                await owed.WaitAsync(ct).ConfigureAwait(false);
                _owedReply = null;
            }
            await _process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new { text = source })).ConfigureAwait(false);
            await _process.StandardInput.FlushAsync().ConfigureAwait(false);
            _owedReply = _process.StandardOutput.ReadLineAsync();
            var answer = await _owedReply.WaitAsync(ct).ConfigureAwait(false);
            _owedReply = null;
            using var document = JsonDocument.Parse(answer ?? throw new InvalidOperationException("Argos translation server stopped."));
            if (document.RootElement.TryGetProperty("error", out var error))
                throw new InvalidOperationException("Argos translation failed: " + error.GetString());
            return document.RootElement.GetProperty("text").GetString()?.Trim() ?? "";
        }
        finally
        {
            _gate.Release();
        }
    }

    private Process Start()
    {
        var info = new ProcessStartInfo(pythonPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
        };
        info.ArgumentList.Add("-u");
        info.ArgumentList.Add(scriptPath);
        info.ArgumentList.Add(sitePackagesDir);
        return Process.Start(info) ?? throw new InvalidOperationException("Argos translation server did not start.");
    }

    private void Stop()
    {
        try
        {
            if (_process is { HasExited: false })
            {
                _process.Kill(true);
                _process.WaitForExit();
            }
        }
        catch (InvalidOperationException) { }
        _process?.Dispose();
        _process = null;
    }

    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try { Stop(); }
        finally { _gate.Release(); }
    }
}
