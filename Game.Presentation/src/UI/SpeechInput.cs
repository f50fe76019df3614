// Push to talk dictation for the chat box, via Windows.Speech.DictationRecognizer.

using System;
using System.Collections.Concurrent;
using UnityEngine;
using UnityEngine.Windows.Speech;
using Loc = Game.Core.Loc;

namespace Game.Presentation.UI
{
    public sealed class SpeechInput : MonoBehaviour
    {
        static SpeechInput inst;
        DictationRecognizer dict;

        public static bool Supported => Application.platform == RuntimePlatform.WindowsEditor
                                     || Application.platform == RuntimePlatform.WindowsPlayer;

        /// <summary>
        /// Created lazily on first use and kept across scene loads. Unity's null check makes a
        /// destroyed instance get recreated.
        /// </summary>
        public static SpeechInput Instance
        {
            get
            {
                if (!inst)
                {
                    var go = new GameObject("SpeechInput");
                    DontDestroyOnLoad(go);
                    inst = go.AddComponent<SpeechInput>();
                }
                return inst;
            }
        }

        public bool Listening { get; private set; }
        public float Level { get; private set; }
        public string Partial { get; private set; } = "";
        public event Action<string> Final;
        public event Action<string> Failed;

        // Work queued for the main thread, run from Update.
        readonly ConcurrentQueue<Action> main = new ConcurrentQueue<Action>();
        static string Lang => Loc.Lang switch
        {
            "zh-TW" => "zh-TW",
            "ja" => "ja-JP",
            "en" => "en-US",
            _ => "zh-CN",
        };

        void Update()
        {
            // One failing action is logged and the rest of the queue still runs this frame.
            while (main.TryDequeue(out var run))
                try { run(); } catch (Exception e) { Debug.LogException(e); }
        }

        public void Begin()
        {
            if (Listening || !Supported) return;
            Partial = ""; Level = 0f;
            WinBegin();
        }

        // Ending is a stop, not a cancel: whatever was heard so far still arrives as Final.
        public void End()
        {
            if (!Listening) return;
            if (dict != null && dict.Status == SpeechSystemStatus.Running) dict.Stop();
            Done(Partial);
        }

        void Done(string text)
        {
            // This guard makes Final fire once per session, even when End, DictationResult and
            // DictationComplete all report.
            if (!Listening) return;
            Listening = false; Level = 0f;
            Final?.Invoke((text ?? "").Trim());
        }

        void Fail(string why)
        {
            Listening = false; Level = 0f;
            Failed?.Invoke(why);
        }

        void OnDestroy() { if (dict != null) { dict.Dispose(); dict = null; } }

        // Hypotheses arrive as the person talks; DictationResult carries the final text.
        void WinBegin()
        {
            try
            {
                // The recognizer is built once and reused, so its handlers are attached only once
                // and never stack.
                if (dict == null)
                {
                    dict = new DictationRecognizer();
                    dict.DictationHypothesis += (t) => { Partial = t ?? ""; };
                    // Stops after the first result, so one Begin yields one phrase.
                    dict.DictationResult += (t, c) => { if (dict.Status == SpeechSystemStatus.Running) dict.Stop(); Done(t); };
                    dict.DictationComplete += (cause) =>
                    {
                        if (!Listening) return; // result already delivered
                        if (Partial.Length > 0) { Done(Partial); return; }
                        // A normal end or a timeout with nothing heard is a miss; any other
                        // cause points at the Windows speech settings.
                        if (cause == DictationCompletionCause.Complete
                         || cause == DictationCompletionCause.TimeoutExceeded) Fail("没听清，再说一次？");
                        else Fail("语音识别停了（" + cause + "）。Windows 要在「设置 → 隐私 → 语音」打开联机语音识别。");
                    };
                    // Dictation needs online speech recognition switched on in Windows
                    // settings (Privacy and security, Speech). Without it the backend
                    // shuts down mid-recording with "service is not enabled or could not
                    // be reached" - which reads as a crash, so say what it actually needs.
                    dict.DictationError += (e, h) =>
                    {
                        Debug.LogWarning("[Speech] " + e);
                        // Picks the settings hint by the "not enabled" substring of the backend's
                        // error text.
                        Fail(e != null && e.Contains("not enabled")
                            ? "这台电脑没开 Windows 听写：到「设置 → 隐私 → 语音」打开联机语音识别，再试一次。"
                            : "语音识别出错了，再试一次？");
                    };
                }
                // Set before Start so Done accepts results. If Start throws, Fail clears it again.
                Listening = true;
                dict.Start();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Speech] " + e.Message);
                Fail("这台电脑开不了语音识别：Windows 要在「设置 → 隐私 → 语音」打开联机语音识别。");
            }
        }
    }
}
