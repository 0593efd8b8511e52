// Stand-in for the Unity engine (UnityEngine.dll): UnityWebRequest, handing the real HTTP exchange on to
// System.Net.Http. Completion is raised on the main thread when the player has installed one.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; internal set; } = Array.Empty<byte>();

        public string text => System.Text.Encoding.UTF8.GetString(data);

        public void Dispose()
        {
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }

        /// <summary>
        /// This stub never reads contentType; Content-Type is sent only when set with
        /// SetRequestHeader, while Unity sends this value when no such header is set.
        /// </summary>
        public string contentType { get; set; }

        public void Dispose()
        {
        }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) => this.data = data;
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }

        internal void Finish() => Complete();
    }

    public sealed class UnityWebRequest : IDisposable
    {
        static readonly HttpClient s_Client = new HttpClient(new SocketsHttpHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };

        readonly Dictionary<string, string> m_Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly CancellationTokenSource m_Abort = new CancellationTokenSource();

        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }

        public string method { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        public UploadHandler uploadHandler { get; set; }

        /// <summary>Seconds; 0 means no limit.</summary>
        public int timeout { get; set; }

        public bool isDone { get; private set; }

        public Result result { get; private set; } = Result.InProgress;

        public long responseCode { get; private set; }

        public string error { get; private set; }

        public void SetRequestHeader(string name, string value) => m_Headers[name] = value;

        public void Abort()
        {
            if (!isDone)
            {
                m_Abort.Cancel();
            }
        }

        /// <summary>
        /// Unity throws if a request is sent a second time, while this stub starts another exchange
        /// on the same object.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            UnityWebRequestAsyncOperation operation = new UnityWebRequestAsyncOperation { webRequest = this };
            SynchronizationContext main = SynchronizationContext.Current;
            _ = RunAsync().ContinueWith(_ =>
            {
                isDone = true;
                if (main != null)
                {
                    main.Post(__ => operation.Finish(), null);
                }
                else
                {
                    operation.Finish();
                }
            }, TaskScheduler.Default);
            return operation;
        }

        async Task RunAsync()
        {
            using CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(m_Abort.Token);
            if (timeout > 0)
            {
                limit.CancelAfter(TimeSpan.FromSeconds(timeout));
            }
            try
            {
                using HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), url);
                string contentType = null;
                if (uploadHandler?.data != null)
                {
                    request.Content = new ByteArrayContent(uploadHandler.data);
                }
                foreach (KeyValuePair<string, string> header in m_Headers)
                {
                    if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        contentType = header.Value;
                    }
                    else
                    {
                        request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                if (request.Content != null && contentType != null)
                {
                    request.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                }
                using HttpResponseMessage response = await s_Client.SendAsync(request, limit.Token).ConfigureAwait(false);
                responseCode = (long)response.StatusCode;
                byte[] body = await response.Content.ReadAsByteArrayAsync(limit.Token).ConfigureAwait(false);
                if (downloadHandler != null)
                {
                    downloadHandler.data = body;
                }
                if (responseCode >= 400)
                {
                    result = Result.ProtocolError;
                    error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                }
                else
                {
                    result = Result.Success;
                }
            }
            catch (OperationCanceledException) when (m_Abort.IsCancellationRequested)
            {
                result = Result.ConnectionError;
                error = "Request aborted";
            }
            catch (OperationCanceledException)
            {
                result = Result.ConnectionError;
                error = "Request timeout";
            }
            catch (Exception failure)
            {
                result = Result.ConnectionError;
                error = failure.Message;
            }
        }

        /// <summary>
        /// Only the abort source is released here, while Unity also disposes the download and
        /// upload handlers by default.
        /// </summary>
        public void Dispose() => m_Abort.Dispose();
    }
}
