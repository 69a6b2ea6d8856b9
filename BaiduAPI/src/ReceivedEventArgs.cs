/*
 * Event data for a finished request: the response text and a URI, both set once at construction.
 */
using System;

namespace Baidu.API
{
  public class ReceivedEventArgs : EventArgs
  {
    public readonly string Result;
    public readonly Uri RedirectedURI;

    public ReceivedEventArgs(string Result, Uri RedirectedURI)
    {
      this.Result = Result;
      this.RedirectedURI = RedirectedURI;
    }
  }
}
