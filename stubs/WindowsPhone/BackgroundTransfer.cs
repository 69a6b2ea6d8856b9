// Stand-in for the Windows Phone platform: the background transfer service, which downloads into the isolated store.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;

namespace Microsoft.Phone.BackgroundTransfer
{
  public enum TransferStatus { None, Transferring, Waiting, WaitingForWiFi, WaitingForExternalPower, WaitingForExternalPowerDueToBatterySaverMode, WaitingForNonVoiceBlockingNetwork, Paused, Completed, Unknown }

  [Flags]
  public enum TransferPreferences { None = 0, AllowCellular = 1, AllowBattery = 2, AllowCellularAndBattery = 3 }

  public class BackgroundTransferEventArgs : EventArgs
  {
    internal BackgroundTransferEventArgs(BackgroundTransferRequest request) { Request = request; }
    public BackgroundTransferRequest Request { get; private set; }
  }

  public class BackgroundTransferRequest
  {
    public BackgroundTransferRequest(Uri requestUri)
    {
      RequestUri = requestUri;
      RequestId = Guid.NewGuid().ToString();
      TransferStatus = TransferStatus.None;
    }

    public Uri RequestUri { get; private set; }
    public string RequestId { get; private set; }
    /// <summary>
    /// Never read here, so every request is sent as a GET download, unlike the phone, which also
    /// honours POST.
    /// </summary>
    public string Method { get; set; }
    public Uri DownloadLocation { get; set; }
    public string Tag { get; set; }
    /// <summary>
    /// Never read here, so a request starts at once on any network. On the phone, without these
    /// preferences a request waits for Wi-Fi and external power.
    /// </summary>
    public TransferPreferences TransferPreferences { get; set; }
    public TransferStatus TransferStatus { get; internal set; }
    public long StatusCode { get; internal set; }
    public long BytesReceived { get; internal set; }
    public long TotalBytesToReceive { get; internal set; }
    public Exception TransferError { get; internal set; }
    public event EventHandler<BackgroundTransferEventArgs> TransferStatusChanged;
    public event EventHandler<BackgroundTransferEventArgs> TransferProgressChanged;

    internal void RaiseStatus() { if (TransferStatusChanged != null) TransferStatusChanged(this, new BackgroundTransferEventArgs(this)); }
    internal void RaiseProgress() { if (TransferProgressChanged != null) TransferProgressChanged(this, new BackgroundTransferEventArgs(this)); }
  }

  /// <summary>Downloads the requests one at a time; progress and status changes are raised on the UI thread.</summary>
  public static class BackgroundTransferService
  {
    private static readonly List<BackgroundTransferRequest> _requests = new List<BackgroundTransferRequest>();
    private static readonly BlockingCollection<BackgroundTransferRequest> _queue = new BlockingCollection<BackgroundTransferRequest>();

    static BackgroundTransferService()
    {
      new Thread(Run) { IsBackground = true, Name = "transfers" }.Start();
    }

    public static IEnumerable<BackgroundTransferRequest> Requests { get { lock (_requests) return _requests.ToList(); } }

    /// <summary>
    /// No check is made on DownloadLocation here, whereas the phone requires it to lie under
    /// /shared/transfers and throws otherwise.
    /// </summary>
    public static void Add(BackgroundTransferRequest request)
    {
      lock (_requests)
      {
        if (_requests.Contains(request))
          throw new InvalidOperationException("the request has been added already");
        _requests.Add(request);
      }
      request.TransferStatus = TransferStatus.Waiting;
      _queue.Add(request);
    }

    public static void Remove(BackgroundTransferRequest request)
    {
      lock (_requests)
        if (!_requests.Remove(request))
          throw new InvalidOperationException("no such request");
    }

    public static BackgroundTransferRequest Find(string requestId)
    {
      lock (_requests) return _requests.FirstOrDefault(r => r.RequestId == requestId);
    }

    private static bool IsActive(BackgroundTransferRequest request)
    {
      lock (_requests) return _requests.Contains(request);
    }

    private static void Run()
    {
      foreach (BackgroundTransferRequest request in _queue.GetConsumingEnumerable())
      {
        if (!IsActive(request))
          continue;
        request.TransferStatus = TransferStatus.Transferring;
        OnUiThread(request.RaiseStatus);
        try
        {
          using (var response = (HttpWebResponse)WebRequest.Create(request.RequestUri).GetResponse())
          using (Stream source = response.GetResponseStream())
          using (var store = IsolatedStorageFile.GetUserStoreForApplication())
          using (Stream target = store.OpenFile(request.DownloadLocation.OriginalString, FileMode.Create, FileAccess.Write))
          {
            request.StatusCode = (int)response.StatusCode;
            request.TotalBytesToReceive = Math.Max(0, response.ContentLength);
            var buffer = new byte[16384];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0 && IsActive(request))
            {
              target.Write(buffer, 0, read);
              request.BytesReceived += read;
              OnUiThread(request.RaiseProgress);
            }
          }
        }
        catch (WebException ex)
        {
          request.TransferError = ex;
          request.StatusCode = ex.Response is HttpWebResponse ? (int)((HttpWebResponse)ex.Response).StatusCode : 0;
        }
        catch (Exception ex)
        {
          request.TransferError = ex;
        }
        request.TransferStatus = TransferStatus.Completed;
        Console.WriteLine("[transfer] " + request.RequestUri + " -> " + request.DownloadLocation + ": " + request.StatusCode);
        OnUiThread(request.RaiseStatus);
      }
    }

    private static void OnUiThread(Action action)
    {
      var done = new ManualResetEventSlim();
      Deployment.Current.Dispatcher.BeginInvoke(() => { try { action(); } finally { done.Set(); } });
      done.Wait(TimeSpan.FromSeconds(30));
    }
  }
}
