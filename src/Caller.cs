/*
 * Sends one chat request to the configured service as a coroutine on the plug-in object and hands
 * the outcome to a callback. Ask builds the call through Service, counts it in _running and starts
 * Send. Send posts it, either buffering the body or feeding a Streamer that reports partial text,
 * then reads it back through Service, lowers the count and calls done with the text or a redacted
 * error. WarmUp uses Ask once to load the model early, and ForgetWarmth re-arms it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace MidgardPlus.Minds
{
    // One call to the service, off the main thread and under a cap.
    //
    // UnityWebRequest drives itself: the handler is the whole answer, so the
    // body is never nudged into shape and the same object meets every failure
    // the same way. The lid is what stops a busy village queueing three calls
    // against one CPU model - the second of them only ever arrived after its
    // man had walked away, which is most of why it felt broken.
    public static class Caller
    {
        /// <summary>
        /// Ask counts calls but does not refuse one when the cap is reached; Busy and BusyForWork
        /// are the readings of this cap.
        /// </summary>
        const int MostAtOnce = 3;

        /// <summary>
        /// Raised in Ask only after a call is built, and lowered once per Send whatever the
        /// outcome.
        /// </summary>
        static int _running;
        static bool _warmed;
        /// <summary>
        /// Starts far in the past so the first failure is logged at once; after that, failures are
        /// logged at most once a minute.
        /// </summary>
        static float _toldAt = -999f;

        /// <summary>
        /// Stays -1 until the warm call answers, and returns to -1 after ForgetWarmth.
        /// </summary>
        public static float WarmSeconds = -1f;

        // Whether the model answered the warm call when it was sent. The menu's
        // check reads this instead of sending a second one of its own; a check
        // has no business paying for its model, and for a large local model that
        // second load was the whole unexplained delay.
        public static bool WarmOk;

        public static int Running { get { return _running; } }

        public static bool Busy { get { return _running >= MostAtOnce; } }

        // What the brain yields to: planting, mending and expeditions must
        // always get the lid, no caller can take the last of it.
        public static bool BusyForWork { get { return _running >= MostAtOnce - 2; } }

        // The warm-up runs once per service, and once per server run. Turning
        // Living Minds off later, or on after it was off, has to start it again:
        // it used to re-arm only on a config reload, so a man coming to the hearth
        // on a running server waited for a load the warm call had already paid for.
        public static void ForgetWarmth()
        {
            _warmed = false;
            WarmSeconds = -1f;
            WarmOk = false;
        }

        // Load the model before anyone is waiting on it. A local Ollama model
        // sits unloaded and the first chat costs tens of seconds of that; A
        // one-word call now means the first real reply is fast, and keep_alive
        // keeps it loaded for another thirty minutes on Ollama.
        public static void WarmUp()
        {
            // Only the server warms, only while Living Minds is on, and only once until
            // ForgetWarmth clears the flag.
            if (_warmed || !Brain.IsServer || !MindsSettings.On) return;
            ServiceSetup setup = MindsSettings.Setup();
            if (!Service.ShouldWarm(setup)) return;
            // Marked before sending, so a repeat call while the warm call is still out does not
            // send another.
            _warmed = true;

            float started = Time.realtimeSinceStartup;
            string model = Service.ModelOf(setup);
            // Sixteen tokens is enough for a one-word answer. No partial callback is given, so the
            // warm call is never streamed.
            Ask(setup, "Answer with one word.",
                new List<Turn> { new Turn("user", "Ready?") }, 16,
                (ok, answer) =>
                {
                    float took = Time.realtimeSinceStartup - started;
                    WarmSeconds = took;
                    WarmOk = ok;
                    if (ok) Plugin.Log.LogInfo("Living Minds warmed up " + model + " in " + took.ToString("0.00", CultureInfo.InvariantCulture) + " s, it stays loaded for 30m after each call");
                    else Plugin.Log.LogInfo("Living Minds could not warm up " + model + " after " + took.ToString("0.00", CultureInfo.InvariantCulture) + " s: " + answer);
                });
        }

        public static void Ask(ServiceSetup setup, string system, IList<Turn> turns, int maxTokens,
            Action<bool, string> done, Action<string> partial = null)
        {
            // Failures before sending call done at once, in the caller's frame, and leave the
            // running count untouched.
            if (Plugin.Instance == null || !setup.Ready)
            {
                done(false, "no service");
                return;
            }

            // Setting the handler is what asks a backend for a stream, and only
            // the generic one honours it. Custom answers in full whatever is
            // given, and switching it on then costs a waiting man six seconds
            // of nothing - so a pilot leaves "partial" null and stays whole.
            bool stream = partial != null && MindsSettings.StreamReplies != null && MindsSettings.StreamReplies.Value;

            ServiceCall call;
            try { call = Service.Build(setup, system, turns, maxTokens, stream); }
            catch (Exception e)
            {
                done(false, "could not build the request: " + e.Message);
                return;
            }

            // Counted only once the call is built, so a failed Build never holds a slot.
            _running++;
            // partial is passed on only when streaming was chosen, which makes Send use the
            // buffered handler otherwise.
            Plugin.Instance.StartCoroutine(Send(setup, call, done, stream ? partial : null));
        }

        static IEnumerator Send(ServiceSetup setup, ServiceCall call, Action<bool, string> done, Action<string> partial)
        {
            UnityWebRequest request = null;
            Streamer streamer = null;
            bool ok = false;
            string text = "";
            string error = "";

            // Setup and reading sit in two separate try blocks with the wait between them, because
            // C# does not allow yield return inside a try that has a catch.
            try
            {
                request = new UnityWebRequest(call.Url, "POST");
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(call.Body));
                if (partial != null)
                {
                    streamer = new Streamer(setup.Kind, partial);
                    request.downloadHandler = streamer;
                }
                else
                {
                    request.downloadHandler = new DownloadHandlerBuffer();
                }
                // The configured timeout is held to 5 to 120 seconds: 300 becomes 120, and 0
                // becomes 5.
                request.timeout = Mathf.Clamp(setup.TimeoutSeconds, 5, 120);
                foreach (KeyValuePair<string, string> h in call.Headers)
                {
                    request.SetRequestHeader(h.Key, h.Value);
                }
            }
            catch (Exception e)
            {
                error = "could not start the request: " + e.Message;
                // A half-built request is disposed here. The null request then skips straight to
                // the failure handling below with this error.
                if (request != null) request.Dispose();
                request = null;
            }

            if (request != null)
            {
                yield return request.SendWebRequest();
                try
                {
                    long code = request.responseCode;
                    // A response code of 0 means no HTTP response arrived at all, so request.error
                    // is the only explanation available.
                    if (code == 0)
                    {
                        error = "no answer from the service (" + request.error + ")";
                    }
                    else if (streamer != null)
                    {
                        // Finish is called here as well as in CompleteContent, so the reader is
                        // closed before ReadStream judges it.
                        streamer.Reader.Finish();
                        ok = Service.ReadStream(setup.Kind, code, streamer.Reader, out text, out error);
                    }
                    else
                    {
                        string body = request.downloadHandler != null ? request.downloadHandler.text : "";
                        ok = Service.Read(setup.Kind, code, body, out text, out error);
                    }
                }
                catch (Exception e)
                {
                    error = "could not read the answer: " + e.Message;
                }
                request.Dispose();
            }

            // Lowered for every request that reached Send, success or not; Max keeps the count
            // from going below zero.
            _running = Math.Max(0, _running - 1);

            if (!ok)
            {
                // The service key is removed from the error before it is logged or passed to done.
                error = Service.Redact(error, setup.Key);
                if (Time.realtimeSinceStartup - _toldAt > 60f)
                {
                    _toldAt = Time.realtimeSinceStartup;
                    Plugin.Log.LogWarning("Living Minds: the service did not answer, so folk use their normal lines: " + error);
                }
            }

            // A throwing callback is logged rather than escaping the coroutine.
            try { done(ok, ok ? text : error); }
            catch (Exception e)
            {
                Plugin.Log.LogError("Living Minds tripped up handling an answer: " + e);
            }
        }

        // UnityWebRequest fills this a packet at a time, so a streamed answer
        // can fill in as it grows without anyone polling the request.
        sealed class Streamer : DownloadHandlerScript
        {
            public readonly SseReader Reader;
            readonly Action<string> _partial;
            /// <summary>
            /// One stateful decoder serves the whole answer, so a multi-byte UTF-8 character split
            /// across two packets still decodes whole.
            /// </summary>
            readonly System.Text.Decoder _decoder = new UTF8Encoding(false).GetDecoder();
            /// <summary>
            /// The text length last passed to partial, so partial fires only when a packet changed
            /// the length and not for packets that added nothing.
            /// </summary>
            int _shown;

            /// <summary>
            /// Unity reuses the preallocated 8192-byte buffer for each packet it hands to
            /// ReceiveData.
            /// </summary>
            public Streamer(ServiceKind kind, Action<string> partial)
                : base(new byte[8192])
            {
                Reader = new SseReader(kind);
                _partial = partial;
            }

            protected override bool ReceiveData(byte[] data, int dataLength)
            {
                // Returning true keeps the download going, and empty packets are simply ignored.
                if (data == null || dataLength <= 0) return true;
                try
                {
                    char[] chars = new char[_decoder.GetCharCount(data, 0, dataLength)];
                    _decoder.GetChars(data, 0, dataLength, chars, 0);
                    Reader.Feed(new string(chars));
                    if (Reader.Length != _shown && _partial != null)
                    {
                        _shown = Reader.Length;
                        _partial(Reader.Text);
                    }
                }
                catch (Exception e)
                {
                    // A piece that cannot be read is logged and skipped, and the download
                    // continues.
                    Plugin.Log.LogWarning("Living Minds could not read a streamed piece: " + e.Message);
                }
                return true;
            }

            protected override void CompleteContent()
            {
                Reader.Finish();
            }
        }
    }
}
