/*
 * Serves files from a temporary folder over HTTP on a free loopback port and records each request
 * path so tests can check what the game fetched. The constructor publishes the address through
 * AppConst.DownloadHost and WEB_MIRROR before the serve loop starts, App lays out an app in the
 * paths the downloader asks for, and Dispose clears the variable and closes the listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using LuaFramework;

/// <summary>
/// A content server on 127.0.0.1 over a folder that the test writes; the game reaches it through
/// AppConst.DownloadHost and the engine's WEB_MIRROR. It keeps the path of each request.
/// </summary>
sealed class Site : IDisposable
{
    /// <summary>
    /// A site path is version + suffix + file, e.g. 1 + Hosting + f.lua; the server tests treat
    /// each suffix as a separate server.
    /// </summary>
    public const string Hosting = ".firebaseapp.com/", CloudFlare = ".jalnetro.com/", AliYun = ".jalnetro.net/";
    public readonly string folder = Game.NewFolder();
    /// <summary>
    /// Written by the serve loop on a pool thread and read by the test thread, so every access
    /// locks it.
    /// </summary>
    public readonly List<string> requests = new List<string>();
    readonly HttpListener m_listener = new HttpListener();

    public Site()
    {
        // Binding port 0 makes the OS pick a free port; the probe is stopped so HttpListener can
        // take that number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        AppConst.DownloadHost = "127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        m_listener.Prefixes.Add("http://" + AppConst.DownloadHost + "/");
        m_listener.Start();
        Environment.SetEnvironmentVariable("WEB_MIRROR", "http://" + AppConst.DownloadHost);
        Task.Run(Serve);
    }

    async Task Serve()
    {
        while (true)
        {
            var context = await m_listener.GetContextAsync();
            var path = context.Request.Url.AbsolutePath;
            lock (requests)
            {
                requests.Add(path);
            }

            // AbsolutePath starts with a slash, so /1 plus Hosting plus f.lua maps straight to
            // that file under folder; anything missing gets 404.
            var file = folder + path;
            if (File.Exists(file))
            {
                var data = File.ReadAllBytes(file);
                context.Response.ContentLength64 = data.Length;
                context.Response.OutputStream.Write(data, 0, data.Length);
            }
            else
            {
                context.Response.StatusCode = 404;
            }

            context.Response.Close();
        }
    }

    public bool Requested(string path)
    {
        lock (requests)
        {
            return requests.Contains(path);
        }
    }

    public static string Md5(string text)
    {
        return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>
    /// Puts app at version on server: its check file, its list and each file (holding its own path).
    /// </summary>
    public void App(string app, int version, string server, params string[] files)
    {
        var list = "";
        foreach (var file in files)
        {
            Game.Write(folder, version + server + file, file);
            list += file + "|" + Md5(file) + "\n";
        }

        // E.g. App("mainapp", 1, Hosting, "f.lua") writes storyapp-mainapp-test-1 + Hosting +
        // mainapp.txt holding f.lua, a bar, the MD5 of f.lua and a newline.
        var web = "storyapp-" + app + "-test-" + version + server;
        Game.Write(folder, web + app + ".zip.txt", "ok");
        Game.Write(folder, web + app + ".txt", list);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("WEB_MIRROR", null);
        m_listener.Close();
    }
}
