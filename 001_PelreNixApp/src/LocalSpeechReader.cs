using System.Globalization;
using System.Speech.Synthesis;

namespace PelreNix.App;

/// <summary>
/// Reads translated lines aloud with an installed Turkish Windows voice. SpeakAsync queues its
/// prompts, so lines are spoken in turn and never over each other. Where System.Speech cannot run,
/// or no Turkish voice is installed, the reader is unavailable and every call does nothing.
/// </summary>
public sealed class LocalSpeechReader : IDisposable
{
    private readonly SpeechSynthesizer? _synthesizer;

    public LocalSpeechReader()
    {
        try
        {
            var synthesizer = new SpeechSynthesizer();
            var voice = synthesizer.GetInstalledVoices(new CultureInfo("tr-TR"))
                .FirstOrDefault(installed => installed.Enabled);
            if (voice is null)
            {
                synthesizer.Dispose();
                return;
            }
            synthesizer.SelectVoice(voice.VoiceInfo.Name);
            synthesizer.SetOutputToDefaultAudioDevice();
            _synthesizer = synthesizer;
        }
        catch (Exception)
        {
            // PlatformNotSupportedException off Windows, or a speech subsystem that fails to start:
            // either way there is no voice to read with.
            _synthesizer = null;
        }
    }

    public bool IsAvailable => _synthesizer is not null;

    public void Enqueue(string text)
    {
        if (_synthesizer is null || string.IsNullOrWhiteSpace(text)) return;
        _synthesizer.SpeakAsync(text);
    }

    /// <summary>
    /// Drops every queued line and cuts off the one being spoken.
    /// </summary>
    public void Stop() => _synthesizer?.SpeakAsyncCancelAll();

    public void Dispose() => _synthesizer?.Dispose();
}
