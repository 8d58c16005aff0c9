// Stand-in for the telecom IoT platform (not rebuilt): accepts the commands that SensorHub
// posts for NB devices, prints each, and answers 201, or 400 when deviceId or data is missing.
// Usage: dotnet run --project stubs/NAPlatform [port]   (default 8088, as in NAPlatformUrl)
using System;
using System.IO;
using System.Net;
using System.Text.Json;

string port = args.Length > 0 ? args[0] : "8088";
HttpListener listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
listener.Start();
Console.WriteLine("NA platform stand-in listening on http://127.0.0.1:" + port + "/");
while (true)
{
    HttpListenerContext context = listener.GetContext();
    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
    JsonElement command = JsonDocument.Parse(body).RootElement;
    bool valid = command.TryGetProperty("deviceId", out _) && command.TryGetProperty("data", out _);
    Console.WriteLine((valid ? "command accepted: " : "command refused: ") + body);
    context.Response.StatusCode = valid ? 201 : 400;
    context.Response.Close();
}
