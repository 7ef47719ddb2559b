using Selvario.Core;

namespace Selvario.Views;

/// <summary>Dictation: records the microphone, shows its levels, and turns the take into text.</summary>
public sealed class Recorder : Observable
{
    public enum States { Idle, Recording, Transcribing }
    public States State { get; private set; }
    /// <summary>One level per bar, 0 to 1, newest last.</summary>
    public IReadOnlyList<float> Levels => throw new NotImplementedException();
    public TimeSpan Elapsed => throw new NotImplementedException();
    public string? Error { get; private set; }
    public Task Start() => throw new NotImplementedException();
    public void Cancel() => throw new NotImplementedException();
    public Task<string?> Finish(string? projectId) => throw new NotImplementedException();
}
