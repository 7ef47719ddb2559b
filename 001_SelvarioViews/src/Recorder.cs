using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Selvario.Core;
using Windows.Media;
using Windows.Media.Audio;
using Windows.Media.Capture;
using Windows.Media.Render;

namespace Selvario.Views;

/// <summary>Dictation: records the microphone, shows its levels, and turns the take into text.</summary>
public sealed class Recorder : Observable
{
    public enum States { Idle, Recording, Transcribing }
    public States State { get; private set; }
    /// <summary>One level per bar, 0 to 1, newest last.</summary>
    public IReadOnlyList<float> Levels => levels;
    public TimeSpan Elapsed { get; private set; }
    public string? Error { get; private set; }

    /// <summary>How many bars the rolling window keeps, and how many bars a second it takes.</summary>
    const int Bars = 48, BarsPerSecond = 20;
    readonly List<float> levels = [];
    // The audio thread writes the take (mono 16-bit PCM) under the gate; the UI side reads it once
    // the graph is closed.
    readonly object gate = new();
    MemoryStream take = new();
    AudioGraph? graph;
    AudioFrameOutputNode? output;
    int rate;
    long samples;
    float peak;
    bool opening, dropped;

    /// <summary>Opens the microphone. A refusal or a missing device lands in Error and the state stays Idle.</summary>
    public async Task Start()
    {
        if (State != States.Idle || opening) return;
        opening = true;
        dropped = false;
        Error = null;
        Notify();
        AudioGraph? made = null;
        try
        {
            var created = await AudioGraph.CreateAsync(new AudioGraphSettings(AudioRenderCategory.Speech));
            if (created.Status != AudioGraphCreationStatus.Success) { Fail("The microphone couldn't be opened. Try again in a moment."); return; }
            made = created.Graph;
            var input = await made.CreateDeviceInputNodeAsync(MediaCategory.Speech);
            if (input.Status != AudioDeviceNodeCreationStatus.Success)
            {
                made.Dispose();
                Fail(input.Status switch
                {
                    AudioDeviceNodeCreationStatus.AccessDenied => "Selvario isn't allowed to use the microphone. Allow it in Windows Settings, Privacy, Microphone.",
                    AudioDeviceNodeCreationStatus.DeviceNotAvailable => "No microphone was found. Connect one and try again.",
                    _ => "The microphone couldn't be opened. Try again in a moment.",
                });
                return;
            }
            // Cancelled while the microphone was opening: nothing is recorded.
            if (dropped) { made.Dispose(); opening = false; return; }
            var node = made.CreateFrameOutputNode();
            input.DeviceInputNode.AddOutgoingConnection(node);
            lock (gate)
            {
                take = new MemoryStream();
                samples = 0;
                peak = 0;
                rate = (int)made.EncodingProperties.SampleRate;
                graph = made;
                output = node;
            }
            made.QuantumStarted += Quantum;
            levels.Clear();
            Elapsed = TimeSpan.Zero;
            State = States.Recording;
            opening = false;
            made.Start();
            Notify();
        }
        catch (UnauthorizedAccessException)
        {
            made?.Dispose();
            Fail("Selvario isn't allowed to use the microphone. Allow it in Windows Settings, Privacy, Microphone.");
        }
        catch (Exception e)
        {
            made?.Dispose();
            Log.Error("opening the microphone", e);
            Fail("The microphone couldn't be opened. Try again in a moment.");
        }
    }

    void Fail(string error)
    {
        opening = false;
        Error = error;
        State = States.Idle;
        Notify();
    }

    /// <summary>Runs on the audio thread once per quantum: keeps the samples, and hands a bar to the UI side every 1/20 s.</summary>
    void Quantum(AudioGraph g, object _)
    {
        lock (gate)
        {
            if (graph != g || output == null) return;
            using var frame = output.GetFrame();
            using var buffer = frame.LockBuffer(AudioBufferAccessMode.Read);
            // The graph's samples are 32-bit floats, interleaved by channel; they are mixed to mono.
            var bytes = Windows.Storage.Streams.Buffer.CreateCopyFromMemoryBuffer(buffer).ToArray();
            var floats = MemoryMarshal.Cast<byte, float>(bytes.AsSpan(0, Math.Min(bytes.Length, (int)buffer.Length)));
            var channels = Math.Max(1, (int)g.EncodingProperties.ChannelCount);
            var limit = (long)(Voice.Limit.TotalSeconds * rate);
            var count = (int)Math.Min(floats.Length / channels, Math.Max(0, limit - samples));
            var pcm = new byte[count * 2];
            var perBar = Math.Max(1, rate / BarsPerSecond);
            for (int i = 0; i < count; i++)
            {
                float sum = 0;
                for (int c = 0; c < channels; c++) sum += floats[i * channels + c];
                var v = Math.Clamp(sum / channels, -1f, 1f);
                BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), (short)(v * short.MaxValue));
                peak = Math.Max(peak, Math.Abs(v));
                samples++;
                if (samples % perBar != 0) continue;
                var level = peak;
                var at = TimeSpan.FromSeconds((double)samples / rate);
                peak = 0;
                OnMain(() =>
                {
                    // A bar posted before Cancel or Finish is dropped.
                    if (graph != g) return;
                    levels.Add(level);
                    if (levels.Count > Bars) levels.RemoveAt(0);
                    Elapsed = at;
                    Notify();
                });
            }
            take.Write(pcm);
            // At Voice.Limit the microphone stops; the take waits for Finish or Cancel.
            if (samples >= limit) OnMain(() => { if (graph == g) g.Stop(); });
        }
    }

    /// <summary>Stops the graph and lets the audio thread go; returns the take so far.</summary>
    byte[] Close()
    {
        AudioGraph? g;
        byte[] pcm;
        lock (gate)
        {
            g = graph;
            graph = null;
            output = null;
            pcm = take.ToArray();
            take = new MemoryStream();
        }
        if (g != null) { g.QuantumStarted -= Quantum; g.Stop(); g.Dispose(); }
        return pcm;
    }

    public void Cancel()
    {
        // Cancelled while opening: Start drops the microphone once it is open.
        if (opening) dropped = true;
        if (State != States.Recording) return;
        Close();
        levels.Clear();
        Elapsed = TimeSpan.Zero;
        State = States.Idle;
        Notify();
    }

    /// <summary>Ends the take and transcribes it; the text, or null with Error set from Transcribe.</summary>
    public async Task<string?> Finish(string? projectId)
    {
        if (State != States.Recording) return null;
        var wav = Wav(Close(), rate);
        State = States.Transcribing;
        Notify();
        var (text, error) = await Voice.Transcribe(wav, "dictation.wav", Mime.Of("wav"), projectId);
        Error = error;
        levels.Clear();
        Elapsed = TimeSpan.Zero;
        State = States.Idle;
        Notify();
        return text;
    }

    /// <summary>A mono 16-bit PCM WAV file around the samples.</summary>
    static byte[] Wav(byte[] pcm, int rate)
    {
        using var s = new MemoryStream();
        using var w = new BinaryWriter(s);
        w.Write("RIFF"u8); w.Write(36 + pcm.Length); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(pcm.Length); w.Write(pcm);
        w.Flush();
        return s.ToArray();
    }
}
