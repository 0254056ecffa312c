// Stand-in for the Учёт Офлайн web server, which is another program and not part of this
// project. It does only what the tray relies on: listens on 127.0.0.1:PORT (default 4175),
// writes data/runtime.json, answers /healthz and /, prints a line on start and runs until killed.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;

static class Program
{
    static int Main()
    {
        int port;
        if (!int.TryParse(Environment.GetEnvironmentVariable("PORT"), out port)) port = 4175;
        string url = "http://127.0.0.1:" + port + "/";
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        try { listener.Start(); }
        catch (Exception ex)
        {
            Console.Error.WriteLine("listen " + url + " failed: " + ex.Message);
            return 1;
        }

        // The tray reads port, protocol and pid from here to build its address and find the server.
        Directory.CreateDirectory("data");
        File.WriteAllText(Path.Combine("data", "runtime.json"),
            "{\"port\":" + port + ",\"protocol\":\"http\",\"url\":\"" + url + "\",\"pid\":" + Process.GetCurrentProcess().Id + "}");
        Console.WriteLine("Учёт Офлайн (stand-in) listening on " + url);

        while (true)
        {
            HttpListenerContext ctx = listener.GetContext();
            bool health = ctx.Request.Url.AbsolutePath == "/healthz";
            byte[] body = Encoding.UTF8.GetBytes(health
                ? "{\"status\":\"ok\",\"app\":\"uchet-offline\"}"
                : "<!doctype html><meta charset=\"utf-8\"><title>Учёт Офлайн</title><h1>Учёт Офлайн</h1>");
            ctx.Response.ContentType = health ? "application/json" : "text/html; charset=utf-8";
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }
    }
}
