// Stand-in for the RaldaVel site, which can't be reached from here: its heartbeat endpoint only.
using System;
using System.Net;
using System.Text.Json;

// Answers 404 off the POST heartbeat route, 401 on a wrong X-Api-Key, else prints the reported
// counts.
string key = args[0];
HttpListener listener = new();
listener.Prefixes.Add(args.Length > 1 ? args[1] : "http://127.0.0.1:5080/");
listener.Start();
Console.WriteLine("RaldaVel site replacement on " + string.Join(", ", listener.Prefixes));
while (true)
{
    HttpListenerContext context = listener.GetContext();
    HttpListenerRequest request = context.Request;
    if (request.HttpMethod != "POST" || request.Url!.AbsolutePath != "/api/v1/heartbeat")
    {
        context.Response.StatusCode = 404;
    }
    else if (request.Headers["X-Api-Key"] != key)
    {
        context.Response.StatusCode = 401;
    }
    else
    {
        using JsonDocument body = JsonDocument.Parse(request.InputStream);
        Console.WriteLine("heartbeat: players " + body.RootElement.GetProperty("players") + ", max " + body.RootElement.GetProperty("max"));
    }
    context.Response.Close();
}
