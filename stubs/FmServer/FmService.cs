// Stand-in for the FM web service: channel list, song ids, song details, lyrics, pictures, audio and ratings.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FmServer
{
  public class FmService
  {
    private static readonly byte[] BlankPicture = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAAAAAA6fptVAAAACklEQVR4nGP4DwABAQEAsTj2FAAAAABJRU5ErkJggg==");

    /// <summary>Every request seen, as "METHOD path?query".</summary>
    public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
    /// <summary>Path → how many of the next requests to it fail with HTTP 500 (songlink: answer errorCode 22005).</summary>
    public readonly ConcurrentDictionary<string, int> Failures = new ConcurrentDictionary<string, int>();
    /// <summary>The song ids rated as liked: collection adds the posted songIds, deleteCollection removes them.</summary>
    public readonly ConcurrentDictionary<string, bool> Liked = new ConcurrentDictionary<string, bool>();

    private readonly JsonObject _catalog;
    public WebApplication App { get; private set; }
    public string Urls { get { return string.Join(" ", App.Urls); } }

    private FmService(string catalogPath)
    {
      _catalog = JsonNode.Parse(File.ReadAllText(catalogPath)).AsObject();
    }

    public static FmService Start(string url, string catalogPath = null)
    {
      var service = new FmService(catalogPath ?? Path.Combine(AppContext.BaseDirectory, "catalog.json"));
      var builder = WebApplication.CreateSlimBuilder();
      builder.Logging.ClearProviders();
      builder.WebHost.UseUrls(url);
      service.App = builder.Build();
      service.App.Run(service.Answer);
      service.App.StartAsync().Wait();
      return service;
    }

    public void WaitForShutdown()
    {
      App.WaitForShutdown();
    }

    public void Stop()
    {
      App.StopAsync().Wait();
    }

    private IEnumerable<JsonNode> Songs { get { return _catalog["songs"].AsArray(); } }

    private async System.Threading.Tasks.Task Answer(HttpContext context)
    {
      HttpRequest request = context.Request;
      string path = request.Path.Value;
      Requests.Enqueue(request.Method + " " + path + request.QueryString);
      if (request.Method == "CONNECT")
      {
        // A sign-in service is not rebuilt: no tunnel to the https hosts.
        context.Response.StatusCode = 502;
        return;
      }
      if (Failures.TryGetValue(path, out int failures) && failures > 0)
      {
        Failures[path] = failures - 1;
        if (path != "/data/music/songlink")
        {
          context.Response.StatusCode = 500;
          return;
        }
        await Json(context, new JsonObject { ["errorCode"] = 22005 });
        return;
      }

      string[] parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
      switch (path)
      {
        case "/data/fm/channelList":
          var groups = new JsonArray();
          foreach (var group in _catalog["channels"].AsArray())
            groups.Add(new JsonObject { ["channelType"] = group["channelType"].GetValue<string>(), ["count"] = group["channels"].AsArray().Count, ["channels"] = group["channels"].DeepClone() });
          await Json(context, new JsonObject { ["errorCode"] = 0, ["data"] = groups });
          return;
        case "/data/fm/channel":
          int channelId = int.Parse(request.Query["id"]);
          await SongIds(context, Songs.Where(s => s["channels"].AsArray().Any(c => (int)c == channelId)));
          return;
        case "/data/fm/artistChannel":
          string artist = request.Query["artistName"];
          await SongIds(context, Songs.Where(s => (string)s["artistName"] == artist));
          return;
        case "/data/music/songlink":
          var ids = request.Query["songIds"].ToString().Split(',');
          var list = new JsonArray();
          foreach (var song in Songs.Where(s => ids.Contains(((int)s["songId"]).ToString())))
            list.Add(SongDetails(song));
          await Json(context, new JsonObject { ["errorCode"] = 22000, ["data"] = new JsonObject { ["xcode"] = Guid.NewGuid().ToString("N"), ["songList"] = list } });
          return;
        case "/data/user/collection":
        case "/data/user/deleteCollection":
          foreach (string id in request.HasFormContentType ? (await request.ReadFormAsync())["songIds"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries) : new string[0])
            if (path.EndsWith("/collection")) Liked[id] = true; else Liked.TryRemove(id, out _);
          await Json(context, new JsonObject { ["errorCode"] = 22000 });
          return;
      }
      JsonNode found = parts.Length == 3 ? Songs.FirstOrDefault(s => ((int)s["songId"]).ToString() == Path.GetFileNameWithoutExtension(parts[2])) : null;
      if (found != null && parts[1] == "lrc")
      {
        context.Response.ContentType = "text/plain; charset=utf-8";
        await context.Response.WriteAsync((string)found["lrc"]);
      }
      else if (found != null && parts[1] == "pic")
      {
        context.Response.ContentType = "image/png";
        context.Response.ContentLength = BlankPicture.Length;
        await context.Response.Body.WriteAsync(BlankPicture);
      }
      else if (found != null && parts[1] == "music")
      {
        // Audio is always silent WAV as long as the catalog's seconds, whatever extension the path
        // asks for, where the real service sends the recorded song.
        byte[] wave = SilentWave((int)found["seconds"]);
        context.Response.ContentType = "audio/wav";
        context.Response.ContentLength = wave.Length;
        await context.Response.Body.WriteAsync(wave);
      }
      else
      {
        context.Response.StatusCode = 404;
      }
    }

    private JsonObject SongDetails(JsonNode song)
    {
      string id = ((int)song["songId"]).ToString();
      string picture = (bool)song["picture"] ? "http://musicdata.baidu.com/data2/pic/" + id + ".jpg" : "";
      string audio = "http://zhangmenshiting.baidu.com/data2/music/" + id + ".mp3";
      return new JsonObject
      {
        ["songId"] = (int)song["songId"], ["songName"] = (string)song["songName"], ["artistName"] = (string)song["artistName"],
        ["albumName"] = (string)song["albumName"], ["albumId"] = (int)song["albumId"],
        ["showLink"] = audio, ["songLink"] = audio, ["songPicSmall"] = picture, ["songPicBig"] = picture, ["songPicRadio"] = picture,
        ["lrcLink"] = "/data2/lrc/" + id + ".lrc", ["relateStatus"] = "0"
      };
    }

    private static async System.Threading.Tasks.Task SongIds(HttpContext context, IEnumerable<JsonNode> songs)
    {
      int size = int.TryParse(context.Request.Query["size"], out int n) ? n : 8;
      var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf8\"?><root>");
      foreach (var song in songs.Take(size))
        xml.Append("<songinfo><song_id>" + (int)song["songId"] + "</song_id></songinfo>");
      xml.Append("</root>");
      context.Response.ContentType = "text/xml; charset=utf-8";
      await context.Response.WriteAsync(xml.ToString());
    }

    private static async System.Threading.Tasks.Task Json(HttpContext context, JsonNode json)
    {
      context.Response.ContentType = "application/json; charset=utf-8";
      await context.Response.WriteAsync(json.ToJsonString(new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    }

    /// <summary>8 kHz, 8-bit mono PCM silence of the given length.</summary>
    private static byte[] SilentWave(int seconds)
    {
      int length = 8000 * seconds;
      var stream = new MemoryStream();
      var writer = new BinaryWriter(stream);
      writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(36 + length); writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
      writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(8000); writer.Write(8000); writer.Write((short)1); writer.Write((short)8);
      writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(length);
      writer.Write(Enumerable.Repeat((byte)0x80, length).ToArray());
      return stream.ToArray();
    }
  }
}
