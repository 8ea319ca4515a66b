// Stand-in for the Unity Editor API (UnityEngine.Networking): a real HTTP GET through HttpClient,
// whose completion is raised on the editor's main loop (UnityStandIn.MainLoop), as Unity raises it.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using UnityStandIn;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        internal Texture2D texture;
        public static Texture2D GetContent(UnityWebRequest request) { return (request.downloadHandler as DownloadHandlerTexture)?.texture; }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        public string url { get; }
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; private set; } = new DownloadHandler();

        public UnityWebRequest(string url) { this.url = url; }
        public static UnityWebRequest Get(string url) { return new UnityWebRequest(url); }
        internal static UnityWebRequest GetTexture(string url) { return new UnityWebRequest(url) { downloadHandler = new DownloadHandlerTexture() }; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            MainLoop.BeginWork();
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            Task.Run(async () =>
            {
                try
                {
                    using var response = await Client.GetAsync(url, cancel.Token).ConfigureAwait(false);
                    var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    downloadHandler.data = bytes;
                    if (!response.IsSuccessStatusCode) { result = Result.ProtocolError; error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase; }
                    else result = Result.Success;
                }
                catch (OperationCanceledException) { result = Result.ConnectionError; error = cancel.IsCancellationRequested ? "Request timeout" : "Request aborted"; }
                catch (Exception exception) { result = Result.ConnectionError; error = exception.GetBaseException().Message; }
            }).ContinueWith(_ => MainLoop.Post(() =>
            {
                MainLoop.EndWork();
                if (result == Result.Success && downloadHandler is DownloadHandlerTexture texture)
                {
                    // Like Unity, a body that decodes to no image fails the texture request.
                    var decoded = new Texture2D(2, 2);
                    if (decoded.LoadImage(texture.data)) texture.texture = decoded;
                    else { result = Result.DataProcessingError; error = "Failed to decode texture"; }
                }
                operation.Finish();
            }));
            return operation;
        }

        public void Dispose() { cancel.Cancel(); }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) { return UnityWebRequest.GetTexture(uri); }
    }
}

namespace UnityStandIn
{
    /// <summary>
    /// The editor's main loop, pumped by the host: delayCall, update, scheduled UI callbacks and
    /// work posted from other threads (request completions) all run here, on the host's thread.
    /// </summary>
    public static class MainLoop
    {
        private static readonly System.Collections.Concurrent.ConcurrentQueue<Action> Posted = new System.Collections.Concurrent.ConcurrentQueue<Action>();
        private static int working;
        public static void Post(Action action) { Posted.Enqueue(action); }
        public static void BeginWork() { Interlocked.Increment(ref working); }
        public static void EndWork() { Interlocked.Decrement(ref working); }

        /// <summary>One editor tick: posted work, then delayCall (taken whole, as Unity does), update, schedule.</summary>
        public static void Tick()
        {
            while (Posted.TryDequeue(out var action)) Invoke(action);
            var delayed = UnityEditor.EditorApplication.delayCall;
            UnityEditor.EditorApplication.delayCall = null;
            Invoke(delayed);
            Invoke(UnityEditor.EditorApplication.update);
            UnityEngine.UIElements.VisualElement.RunScheduled();
        }

        /// <summary>Each callback on its own: one that throws is logged, as the Editor logs it, and the rest run.</summary>
        private static void Invoke(Delegate callbacks)
        {
            if (callbacks == null) return;
            foreach (var callback in callbacks.GetInvocationList())
            {
                try { callback.DynamicInvoke(); }
                catch (System.Reflection.TargetInvocationException exception) { UnityEngine.Debug.LogError(exception.InnerException); }
            }
        }

        public static bool Idle => Posted.IsEmpty && Volatile.Read(ref working) == 0 && UnityEditor.EditorApplication.delayCall == null
            && UnityEditor.EditorApplication.update == null && !UnityEngine.UIElements.VisualElement.HasScheduled;

        /// <summary>Pumps until nothing is pending, or the time is up; false when still busy.</summary>
        public static bool Wait(TimeSpan limit)
        {
            var end = DateTime.UtcNow + limit;
            do
            {
                Tick();
                if (Idle) return true;
                Thread.Sleep(5);
            } while (DateTime.UtcNow < end);
            return Idle;
        }
    }
}
