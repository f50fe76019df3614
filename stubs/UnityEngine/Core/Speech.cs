// Stand-in for UnityEngine.Windows.Speech (not Unity's code): only what the project calls.
// Plain: this machine has no Windows dictation, so the recognizer starts and stops but hears nothing
// (no hypothesis, result or completion is ever raised).
using System;

namespace UnityEngine.Windows.Speech
{
    public enum SpeechSystemStatus { Stopped = 0, Running = 1 }
    public enum ConfidenceLevel { }
    public enum DictationCompletionCause
    {
        Complete = 0, TimeoutExceeded = 3
    }

    public sealed partial class DictationRecognizer : IDisposable
    {
        public delegate void DictationHypothesisDelegate(string text);
        public delegate void DictationResultDelegate(string text, ConfidenceLevel confidence);
        public delegate void DictationCompletedDelegate(DictationCompletionCause cause);
        public delegate void DictationErrorHandler(string error, int hresult);

        public event DictationHypothesisDelegate DictationHypothesis;
        public event DictationResultDelegate DictationResult;
        public event DictationCompletedDelegate DictationComplete;
        public event DictationErrorHandler DictationError;

        public SpeechSystemStatus Status { get; private set; } = SpeechSystemStatus.Stopped;

        public void Start() => Status = SpeechSystemStatus.Running;
        public void Stop() => Status = SpeechSystemStatus.Stopped;
        public void Dispose() { Status = SpeechSystemStatus.Stopped; DictationHypothesis = null; DictationResult = null; DictationComplete = null; DictationError = null; }
    }
}
