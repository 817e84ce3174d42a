// Stand-in for the engine: web requests, made for real over HttpClient.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking {
  public class DownloadHandler {
    internal byte[] data = new byte[0];
    public string text => Encoding.UTF8.GetString(data);
  }

  public sealed class DownloadHandlerBuffer : DownloadHandler {}

  public class UploadHandler {
    internal byte[] data;
  }

  public sealed class UploadHandlerRaw : UploadHandler {
    public UploadHandlerRaw(byte[] data) { this.data = data; }
  }

  public sealed class UnityWebRequestAsyncOperation {
    internal volatile bool done;
    public bool isDone => done;
  }

  public sealed class UnityWebRequest : IDisposable {
    public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

    static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
    readonly string _url, _method;
    readonly List<(string, string)> _headers = new();

    public UnityWebRequest(string url, string method) { _url = url; _method = method; }

    public DownloadHandler downloadHandler { get; set; }
    public UploadHandler uploadHandler { get; set; }
    public int timeout { get; set; }
    public long responseCode { get; private set; }
    public Result result { get; private set; }
    public string error { get; private set; }

    public void SetRequestHeader(string name, string value) => _headers.Add((name, value));

    public UnityWebRequestAsyncOperation SendWebRequest() {
      var op = new UnityWebRequestAsyncOperation();
      Task.Run(async () => {
        // isDone turns true on a pool thread as soon as the send ends, and the result fields are
        // written on that thread too; in Unity they change only on the main thread, between
        // frames.
        try { await Send(); } finally { op.done = true; }
      });
      return op;
    }

    async Task Send() {
      using var cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
      using var msg = new HttpRequestMessage(new HttpMethod(_method), _url);
      if (uploadHandler?.data != null) msg.Content = new ByteArrayContent(uploadHandler.data);
      foreach (var (name, value) in _headers) {
        if (!name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) msg.Headers.TryAddWithoutValidation(name, value);
        else msg.Content?.Headers.TryAddWithoutValidation(name, value);
      }
      try {
        using HttpResponseMessage resp = await Client.SendAsync(msg, cts.Token).ConfigureAwait(false);
        byte[] body = await resp.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
        if (downloadHandler != null) downloadHandler.data = body;
        responseCode = (long)resp.StatusCode;
        result = responseCode >= 400 ? Result.ProtocolError : Result.Success;
        if (responseCode >= 400) error = $"HTTP/1.1 {responseCode} {resp.ReasonPhrase}";
      } catch (OperationCanceledException) {
        (responseCode, result, error) = (0, Result.ConnectionError, "Request timeout");
      } catch (HttpRequestException e) {
        (responseCode, result, error) = (0, Result.ConnectionError, "no connection: " + e.Message);
      }
    }

    /// <summary>
    /// Does nothing here; Unity's Dispose also releases the request and its handlers.
    /// </summary>
    public void Dispose() {}
  }
}
