using System;
using System.Linq;
using System.Net;
using System.Threading;
using FmServer;

namespace BaiduFM.Tests
{
  /// <summary>The FM service's stand-in, started once in this process on a free port and used as the proxy.</summary>
  internal static class Service
  {
    private static readonly Lazy<FmService> _fm = new Lazy<FmService>(() =>
    {
      FmService service = FmService.Start("http://127.0.0.1:0");
      WebRequest.DefaultWebProxy = new WebProxy(service.App.Urls.First());
      return service;
    });

    public static FmService Fm { get { return _fm.Value; } }

    /// <summary>A new list of the channel, loaded through the stand-in.</summary>
    public static Baidu.API.FM NewList(int channelId, Baidu.API.FM fm = null)
    {
      fm = fm ?? new Baidu.API.FM();
      bool completed = false;
      fm.OnNewListCompleted += (s, e) => completed = true;
      fm.SwitchChannel(channelId);
      Until(() => completed);
      return fm;
    }

    public static int Count(string request)
    {
      return Fm.Requests.Count(r => r.StartsWith(request));
    }

    public static void Until(Func<bool> condition, int seconds = 10)
    {
      DateTime end = DateTime.Now.AddSeconds(seconds);
      while (!condition())
      {
        if (DateTime.Now > end)
          throw new TimeoutException("the condition did not hold in " + seconds + " s");
        Thread.Sleep(20);
      }
    }
  }
}
