// Stand-in for the Unity engine: web requests (UnityWebRequest over .NET's HttpClient, WWWForm, the download
// handlers, and audio clip requests that give a blank placeholder clip).
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine {

    /// <summary>Fields of a form, sent url-encoded (application/x-www-form-urlencoded) by UnityWebRequest.Post.</summary>
    public class WWWForm {

        /// <summary>The fields, in the order they were added (a name may repeat).</summary>
        internal readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

        /// <summary>Makes an empty form.</summary>
        public WWWForm() {
        }

        /// <summary>Adds a text field.</summary>
        public void AddField(string fieldName, string value) {
            fields.Add(new KeyValuePair<string, string>(fieldName, value ?? ""));
        }
    }
}

namespace UnityEngine.Networking {

    /// <summary>The operation a coroutine waits on while a web request runs; done when the request finishes.</summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation {

        /// <summary>The request this operation belongs to.</summary>
        public UnityWebRequest webRequest { get; internal set; }
    }

    /// <summary>Receives the body of a response.</summary>
    public class DownloadHandler {

        /// <summary>The bytes received (empty before the response arrives).</summary>
        internal byte[] received = new byte[0];

        /// <summary>The character set named by the response's Content-Type, if any.</summary>
        internal string charset;

        /// <summary>The body's bytes.</summary>
        public byte[] data {
            get { return received; }
        }

        /// <summary>The body as text, decoded with the response's character set (UTF-8 by default).</summary>
        public string text {
            get {
                if (received.Length == 0) {
                    return "";
                }
                Encoding encoding = Encoding.UTF8;
                if (!string.IsNullOrEmpty(charset)) {
                    try {
                        encoding = Encoding.GetEncoding(charset.Trim('"'));
                    } catch (ArgumentException) {
                    }
                }
                return encoding.GetString(received);
            }
        }
    }

    /// <summary>Receives an audio clip. The stand-in fetches nothing and gives a blank placeholder clip.</summary>
    public sealed class DownloadHandlerAudioClip : DownloadHandler {

        /// <summary>The placeholder clip, named by the request's URL.</summary>
        internal AudioClip audioClip;

        /// <summary>The clip a finished audio request received.</summary>
        public static AudioClip GetContent(UnityWebRequest www) {
            DownloadHandlerAudioClip handler = www == null ? null : www.downloadHandler as DownloadHandlerAudioClip;
            if (handler == null) {
                throw new NullReferenceException("The request has no audio clip download handler.");
            }
            return handler.audioClip;
        }
    }

    /// <summary>Makes requests for multimedia content.</summary>
    public static class UnityWebRequestMultimedia {

        /// <summary>A request for an audio clip; it finishes at once with a blank placeholder clip.</summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) {
            UnityWebRequest request = new UnityWebRequest(uri, "GET");
            request.downloadHandler = new DownloadHandlerAudioClip();
            request.localContent = true;
            return request;
        }
    }

    /// <summary>
    /// An HTTP request. SendWebRequest runs it with .NET's HttpClient off the engine's thread; the results and
    /// the operation's isDone are set on the engine's thread (Engine.Post), so a coroutine resumes there.
    /// </summary>
    public class UnityWebRequest : IDisposable {

        /// <summary>One client for every request, as a browser or the engine would keep.</summary>
        private static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { UseCookies = false });

        /// <summary>The target URL.</summary>
        public string url { get; set; }

        /// <summary>The HTTP verb.</summary>
        public string method { get; set; }

        /// <summary>Receives the response body.</summary>
        public DownloadHandler downloadHandler { get; set; }

        /// <summary>True when the request failed before an HTTP answer (no connection, bad host, bad URL).</summary>
        public bool isNetworkError { get; private set; }

        /// <summary>True when the server answered with a status of 400 or more.</summary>
        public bool isHttpError {
            get { return responseCode >= 400; }
        }

        /// <summary>What went wrong, or null.</summary>
        public string error { get; private set; }

        /// <summary>The HTTP status received (0 before an answer).</summary>
        internal long responseCode { get; private set; }

        /// <summary>True once the request finished (or failed).</summary>
        internal bool isDone { get; private set; }

        /// <summary>The form fields of a POST, or null.</summary>
        internal List<KeyValuePair<string, string>> formFields;

        /// <summary>True for requests the stand-in answers itself without network (audio clips).</summary>
        internal bool localContent;

        private UnityWebRequestAsyncOperation operation;
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private bool disposed;

        /// <summary>Makes a request for a URL with a verb.</summary>
        public UnityWebRequest(string url, string method) {
            this.url = url;
            this.method = method;
        }

        /// <summary>A GET request whose body is kept in the download handler.</summary>
        public static UnityWebRequest Get(string uri) {
            UnityWebRequest request = new UnityWebRequest(uri, "GET");
            request.downloadHandler = new DownloadHandler();
            return request;
        }

        /// <summary>A POST request sending the form url-encoded.</summary>
        public static UnityWebRequest Post(string uri, WWWForm formData) {
            UnityWebRequest request = new UnityWebRequest(uri, "POST");
            request.downloadHandler = new DownloadHandler();
            request.formFields = new List<KeyValuePair<string, string>>(formData == null ? new List<KeyValuePair<string, string>>() : formData.fields);
            return request;
        }

        /// <summary>Starts the request; the returned operation is done when it finishes. Sends once only.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest() {
            if (disposed) {
                throw new ObjectDisposedException(nameof(UnityWebRequest));
            }
            if (operation != null) {
                throw new InvalidOperationException("UnityWebRequest has already been sent; its request cannot be sent again.");
            }
            operation = new UnityWebRequestAsyncOperation { webRequest = this };
            if (localContent) {
                DownloadHandlerAudioClip audio = downloadHandler as DownloadHandlerAudioClip;
                if (audio != null) {
                    audio.audioClip = AudioClip.Placeholder(url);
                }
                responseCode = 200;
                Finish();
                return operation;
            }

            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) {
                isNetworkError = true;
                error = "Malformed URL";
                Finish();
                return operation;
            }
            HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method ?? "GET"), uri);
            if (formFields != null) {
                message.Content = new FormUrlEncodedContent(formFields);
            }
            Task.Run(() => Run(message));
            return operation;
        }

        /// <summary>Runs the HTTP exchange off the engine's thread, then hands the outcome to the engine's thread.</summary>
        private async Task Run(HttpRequestMessage message) {
            long code = 0;
            byte[] body = new byte[0];
            string charset = null;
            string failure = null;
            bool networkFailure = false;
            try {
                using (HttpResponseMessage response = await client.SendAsync(message, cancel.Token).ConfigureAwait(false)) {
                    code = (long)response.StatusCode;
                    body = await response.Content.ReadAsByteArrayAsync(cancel.Token).ConfigureAwait(false);
                    charset = response.Content.Headers.ContentType == null ? null : response.Content.Headers.ContentType.CharSet;
                    if (code >= 400) {
                        failure = "HTTP/" + response.Version.Major + "." + response.Version.Minor + " " + code + " " + response.ReasonPhrase;
                    }
                }
            } catch (OperationCanceledException) when (cancel.IsCancellationRequested) {
                networkFailure = true;
                failure = "Request aborted";
            } catch (OperationCanceledException) {
                networkFailure = true;
                failure = "Request timeout";
            } catch (HttpRequestException e) {
                networkFailure = true;
                failure = DescribeNetworkError(e);
            } catch (Exception e) {
                networkFailure = true;
                failure = e.Message;
            } finally {
                message.Dispose();
            }

            Engine.Post(() => {
                responseCode = code;
                isNetworkError = networkFailure;
                error = failure;
                if (downloadHandler != null) {
                    downloadHandler.received = body;
                    downloadHandler.charset = charset;
                }
                Finish();
            });
        }

        /// <summary>Unity's wording for a request that got no HTTP answer.</summary>
        private static string DescribeNetworkError(HttpRequestException e) {
            for (Exception inner = e; inner != null; inner = inner.InnerException) {
                SocketException socket = inner as SocketException;
                if (socket != null) {
                    switch (socket.SocketErrorCode) {
                        case SocketError.HostNotFound:
                        case SocketError.NoData:
                        case SocketError.TryAgain:
                            return "Cannot resolve destination host";
                        case SocketError.TimedOut:
                            return "Request timeout";
                        default:
                            return "Cannot connect to destination host";
                    }
                }
            }
            return "Cannot connect to destination host";
        }

        /// <summary>Marks the request and its operation done.</summary>
        private void Finish() {
            isDone = true;
            operation.MarkDone();
        }

        /// <summary>Aborts the request if it still runs and releases it.</summary>
        public void Dispose() {
            if (disposed) {
                return;
            }
            disposed = true;
            if (!isDone) {
                cancel.Cancel();
            }
        }
    }
}
