// Stand-in for Unity's UnityEngine.Networking: real HTTP through HttpClient (and file:// reads) on
// a background task, with the handler's callbacks run on the frame loop's thread when the request
// is polled. No machine here has internet: when WEB_MIRROR is set, a request to a host other than
// loopback goes to $WEB_MIRROR/<host><path and query>.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        static readonly HttpClient s_client = new HttpClient();

        public readonly string url;
        public DownloadHandler downloadHandler;
        public bool disposeDownloadHandlerOnDispose = true;
        readonly Dictionary<string, string> m_headers = new Dictionary<string, string>();
        readonly ConcurrentQueue<object> m_received = new ConcurrentQueue<object>();
        readonly CancellationTokenSource m_cancel = new CancellationTokenSource();
        volatile bool m_finished;
        volatile bool m_failed;
        bool m_isDone;
        bool m_isError;

        UnityWebRequest(string url)
        {
            this.url = url;
        }

        public static UnityWebRequest Get(string url)
        {
            return new UnityWebRequest(url);
        }

        public void SetRequestHeader(string name, string value)
        {
            m_headers[name] = value;
        }

        /// <summary>
        /// Returns nothing, unlike Unity's Send, which returns an AsyncOperation to yield on;
        /// completion shows only through isDone.
        /// </summary>
        public void Send()
        {
            var size = downloadHandler.bufferSize;
            Task.Run(() => Receive(size));
        }

        async Task Receive(int size)
        {
            try
            {
                Stream stream;
                if (url.StartsWith("file://"))
                {
                    stream = File.OpenRead(url.Substring(7));
                }
                else
                {
                    var message = new HttpRequestMessage(HttpMethod.Get, Route(url));
                    foreach (var header in m_headers)
                    {
                        message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }

                    var response = await s_client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, m_cancel.Token);
                    if ((int)response.StatusCode >= 400)
                    {
                        throw new HttpRequestException(url + ": " + (int)response.StatusCode);
                    }

                    if (response.Content.Headers.ContentLength.HasValue)
                    {
                        m_received.Enqueue((int)response.Content.Headers.ContentLength.Value);
                    }

                    stream = await response.Content.ReadAsStreamAsync(m_cancel.Token);
                }

                using (stream)
                {
                    var buffer = new byte[size];
                    int read;
                    while ((read = await stream.ReadAsync(buffer, 0, size, m_cancel.Token)) > 0)
                    {
                        m_received.Enqueue(buffer.AsSpan(0, read).ToArray());
                    }
                }
            }
            catch (Exception)
            {
                m_failed = true;
            }

            m_finished = true;
        }

        static string Route(string url)
        {
            var uri = new Uri(url);
            var mirror = Environment.GetEnvironmentVariable("WEB_MIRROR");
            return string.IsNullOrEmpty(mirror) || uri.IsLoopback ? url : mirror.TrimEnd('/') + "/" + uri.Host + uri.PathAndQuery;
        }

        /// <summary>
        /// Hands what has arrived to the download handler; false from it stops the transfer as an error.
        /// </summary>
        void Poll()
        {
            if (m_isDone)
            {
                return;
            }

            var finished = m_finished;
            object item;
            while (m_received.TryDequeue(out item))
            {
                var data = item as byte[];
                if (data == null)
                {
                    downloadHandler.OnContentLength((int)item);
                }
                else if (!downloadHandler.OnData(data))
                {
                    m_cancel.Cancel();
                    m_isDone = m_isError = true;
                    return;
                }
            }

            m_isDone = finished;
            m_isError = finished && m_failed;
        }

        /// <summary>
        /// Data reaches the download handler only when isDone or isError is read, unlike Unity,
        /// which delivers it every frame on its own.
        /// </summary>
        public bool isDone
        {
            get { Poll(); return m_isDone; }
        }

        public bool isError
        {
            get { Poll(); return m_isError; }
        }

        public void Dispose()
        {
            m_cancel.Cancel();
            if (disposeDownloadHandlerOnDispose && downloadHandler != null)
            {
                downloadHandler.Dispose();
            }
        }
    }

    public class DownloadHandler : IDisposable
    {
        internal int bufferSize = 4096;

        internal bool OnData(byte[] data)
        {
            return ReceiveData(data, data.Length);
        }

        internal void OnContentLength(int contentLength)
        {
            ReceiveContentLength(contentLength);
        }

        protected virtual bool ReceiveData(byte[] data, int dataLength)
        {
            return true;
        }

        protected virtual void ReceiveContentLength(int contentLength)
        {
        }

        public virtual string text
        {
            get { return null; }
        }

        public virtual void Dispose()
        {
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream m_data = new MemoryStream();

        protected override bool ReceiveData(byte[] data, int dataLength)
        {
            m_data.Write(data, 0, dataLength);
            return true;
        }

        internal byte[] data
        {
            get { return m_data.ToArray(); }
        }

        public override string text
        {
            get { return Encoding.UTF8.GetString(data); }
        }
    }

    public class DownloadHandlerScript : DownloadHandler
    {
        public DownloadHandlerScript()
        {
        }

        public DownloadHandlerScript(byte[] preallocatedBuffer)
        {
            // Only the buffer's length is used: each chunk arrives in a new array of exactly
            // dataLength bytes, while Unity hands back the preallocated buffer itself.
            bufferSize = preallocatedBuffer.Length;
        }

        protected virtual float GetProgress()
        {
            return 0;
        }
    }
}
