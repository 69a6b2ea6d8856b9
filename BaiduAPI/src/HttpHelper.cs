/*
 * Sends asynchronous HTTP GET and POST requests with fixed Accept and Referer headers and reports
 * each outcome through events rather than return values. The response body is read as UTF-8 in a
 * background callback, then marshalled to the UI dispatcher, so ReceivedEvent and ErrorEvent
 * handlers always run on the UI thread. Post first writes its parameters as a form body when given
 * any. Callers must subscribe before calling Get or Post, because the instance keeps no
 * per-request state beyond the two events.
 */
using System;
using System.Net;
using System.IO;
using System.Windows;
using System.Security.Cryptography;

namespace Baidu.API
{
  public class HttpHelper
  {
    public event ReceivedEventHandler ReceivedEvent;
    public event ErrorEventHandler ErrorEvent;

    public delegate void ReceivedEventHandler(object sender, ReceivedEventArgs e);
    public delegate void ErrorEventHandler(object sender, ErrorEventArgs e);

    public void Get(string url)
    {
      var request = (HttpWebRequest)WebRequest.Create(url);
      request.Method = "GET";
      request.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
      request.Headers["Referer"] = "http://www.baidu.com";
      // The request is passed as the async state so that AsynGetResponse can retrieve it and call
      // EndGetResponse on it.
      request.BeginGetResponse(AsynGetResponse, request);
    }

    public void Post(string url, ParameterContainer param = null)
    {
      var request = (HttpWebRequest)WebRequest.Create(url);
      request.Method = "POST";
      request.ContentType = "application/x-www-form-urlencoded";
      request.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
      request.Headers["Referer"] = "http://www.baidu.com";
      // With no parameters the POST goes out with an empty body, straight to the response phase.
      if (param == null)
      {
        request.BeginGetResponse(AsynGetResponse, request);
        return;
      }
      // The form data is written as the request body before the response is asked for.
      request.BeginGetRequestStream(aResult =>
      {
        try
        {
          using (StreamWriter writer = new StreamWriter(request.EndGetRequestStream(aResult)))
          {
            // The body is whatever param.ToString() yields, sent under the form-urlencoded content
            // type set above.
            writer.Write(param.ToString());
          }
          // The response is requested only after the writer is disposed, which closes the request
          // stream and completes the body.
          request.BeginGetResponse(AsynGetResponse, request);
        }
        catch (Exception ex)
        {
          // Request-stream failures reach subscribers the same way as response failures: on the UI
          // thread, with the exception's message.
          Deployment.Current.Dispatcher.BeginInvoke(() => { OnError(new ErrorEventArgs(ex.Message, ex)); });
        }
      }, request);
    }


    #region private members
    /// <summary>
    /// Both Get and Post end here. A non-success HTTP status makes EndGetResponse throw, so it
    /// arrives as ErrorEvent, not ReceivedEvent.
    /// </summary>
    private void AsynGetResponse(IAsyncResult aResult)
    {
      try
      {
        HttpWebRequest request = (HttpWebRequest)aResult.AsyncState;
        using (WebResponse response = request.EndGetResponse(aResult))
        {
          using (Stream stream = response.GetResponseStream())
          {
            using (StreamReader sr = new StreamReader(stream, System.Text.Encoding.UTF8))
            {
              string responseString = sr.ReadToEnd();
              // Read before the lambda: the response is disposed by the time the dispatcher runs it.
              Uri responseUri = response.ResponseUri;
              Deployment.Current.Dispatcher.BeginInvoke(() => { OnReceived(new ReceivedEventArgs(responseString, responseUri)); });
            }
          }
        }
      }
      catch (Exception ex)
      {
        Deployment.Current.Dispatcher.BeginInvoke(() => { OnError(new ErrorEventArgs(ex.Message, ex)); });
      }
    }

    private void OnReceived(ReceivedEventArgs e)
    {
      // With no subscriber the result is silently dropped.
      if (ReceivedEvent != null)
        ReceivedEvent(this, e);
    }

    private void OnError(ErrorEventArgs e)
    {
      if (ErrorEvent != null)
        ErrorEvent(this, e);
    }

    private string GetUri(string url, ParameterContainer param)
    {
      return url + "?" + param.ToString();
    }
    #endregion
  }
}
