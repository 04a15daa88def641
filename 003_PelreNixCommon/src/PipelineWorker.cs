namespace PelreNix.Common;

/// <summary>
/// Uzun süreli çalışan pipeline loop'larını (ScanLoop/AudioLoop) tek bir
/// bakım mekanizması altında toplar: her iterasyonu çalıştırır, exception'ı
/// consumer'a iletir ve exponential backoff ile yeniden dener.
/// </summary>
public sealed class PipelineWorker : IAsyncDisposable
{
    private readonly Func<CancellationToken, Task> _loop;
    private readonly Action<Exception, int> _onFault;
    private readonly string _name;
    private readonly TimeSpan _maxBackoff;
    private CancellationTokenSource? _cts;
    private Task? _task;
    private int _faults;

    public string Name => _name;
    public int FaultCount => _faults;
    public bool IsRunning => _task is { IsCompleted: false };

    /// <summary>
    /// <paramref name="loop"/>: cancel etmedikçe dönen, beklenmedik exception fırlatırsa
    /// worker tekrar çağırır. <paramref name="onFault"/> varsayılan olarak yutar.
    /// </summary>
    public PipelineWorker(string name, Func<CancellationToken, Task> loop,
        Action<Exception, int>? onFault = null, TimeSpan? maxBackoff = null)
    {
        _name = name;
        _loop = loop;
        _onFault = onFault ?? ((_, _) => { });
        _maxBackoff = maxBackoff ?? TimeSpan.FromSeconds(10);
    }

    /// <summary>Idempotent — zaten çalışıyorsa ikinci kez başlatmaz.</summary>
    public void Start()
    {
        // No-op while running. After the task ends, a new call drops the old token source and
        // resets FaultCount.
        if (_task is { IsCompleted: false }) return;
        _cts?.Dispose();
        _cts = null;
        _faults = 0;
        _cts = new CancellationTokenSource();
        // The token is copied to a local so the running loop keeps its own token if _cts is later
        // replaced.
        CancellationToken token = _cts.Token;
        _task = Task.Run(() => RunAsync(token), CancellationToken.None);
    }

    private async Task RunAsync(CancellationToken token)
    {
        // Never reset within one run. After a recovery, the next fault still continues the backoff
        // sequence.
        int attempt = 0;
        while (!token.IsCancellationRequested)
        {
            // Returning normally ends the worker for good. An OperationCanceledException from any
            // token other than ours counts as a fault and is retried.
            try
            {
                await _loop(token).ConfigureAwait(false);
                break; // loop kendiliğinden döndü: kasıtlı çıkış — yeniden çalıştırma.
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // Saturating increment, so the count cannot overflow.
                attempt = attempt == int.MaxValue ? attempt : attempt + 1;
                _faults = attempt;
                // If this handler throws, the exception leaves RunAsync and the worker stops.
                // DisposeAsync swallows it.
                _onFault(ex, attempt);
                // 2^(attempt-1) seconds up to _maxBackoff: with the default that is 1, 2, 4, 8,
                // then 10 s. The exponent cap keeps Math.Pow finite.
                var delay = TimeSpan.FromSeconds(
                    Math.Min(Math.Pow(2, Math.Min(attempt - 1, 30)), _maxBackoff.TotalSeconds));
                try { await Task.Delay(delay, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>
    /// Only the first call does work. Afterwards _cts is null, and Start can launch a fresh run.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_cts is null) return;
        _cts.Cancel();
        try { if (_task is not null) await _task.ConfigureAwait(false); }
        catch { /* cancel/son fault loop dışına taşmasın */ }
        _cts.Dispose();
        _cts = null;
        _task = null;
    }
}
