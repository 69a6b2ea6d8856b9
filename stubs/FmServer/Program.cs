// Stand-in for the FM web service: serves the catalogue beside it as an HTTP proxy on 127.0.0.1.
using System;

var server = FmServer.FmService.Start(args.Length > 1 && args[0] == "--urls" ? args[1] : "http://127.0.0.1:5080");
Console.WriteLine("FM stand-in listening on " + server.Urls + " (use it as http_proxy)");
server.WaitForShutdown();
