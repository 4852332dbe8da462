/*
 * Serves the Served folder over HTTP on a free loopback port, from a background thread that
 * records each request path, and points per-user data at the Data folder; both sit inside one
 * temporary root that Dispose removes. Tests write manifests and zips into Served, play scripts
 * through Play with console output captured, then check files, logs and Requests. Parallel test
 * runs are disabled because the environment variable, the Console writers and the Scene state are
 * shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The download host on 127.0.0.1 (a folder served as static files), LocalApplicationData in a temporary
// folder, and the scripts played through the stand-in's scene as the example does.
public sealed class Host : IDisposable
{
    public readonly string Served;
    public readonly string Data;
    public readonly string Url;
    public readonly List<string> Requests = new List<string>();
    private readonly string root;
    private readonly HttpListener listener = new HttpListener();

    public Host()
    {
        root = Directory.CreateTempSubdirectory("melvatro-").FullName;
        Served = Directory.CreateDirectory(Path.Combine(root, "served")).FullName;
        Data = Directory.CreateDirectory(Path.Combine(root, "data")).FullName;
        // On Linux, .NET resolves LocalApplicationData from XDG_DATA_HOME, so data the scripts
        // keep there lands under Data.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);

        Url = "http://127.0.0.1:" + FreePort() + "/";
        listener.Prefixes.Add(Url);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public string MelvaTro => Path.Combine(Data, "MelvaTro");
    public bool Quit { get; private set; }

    /// <summary>
    /// Binding port 0 lets the OS pick an unused port, which Stop releases so the HttpListener can
    /// take it.
    /// </summary>
    public static int FreePort()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            // Closing the listener in Dispose makes GetContext throw, which ends this background
            // thread.
            try { ctx = listener.GetContext(); } catch { return; }
            string path = ctx.Request.Url.AbsolutePath;
            lock (Requests) Requests.Add(path);
            // A request for /online/manifest.json maps to Served/online/manifest.json. The leading
            // slash is trimmed because Path.Combine drops Served when its second part is rooted.
            string file = Path.Combine(Served, Uri.UnescapeDataString(path).TrimStart('/'));
            if (File.Exists(file))
            {
                byte[] body = File.ReadAllBytes(file);
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body);
            }
            else
            {
                ctx.Response.StatusCode = 404;
            }
            ctx.Response.Close();
        }
    }

    // A zip holding one entry, a shell script with its run bit that leaves <entry>.started beside itself.
    // Returns its sha256.
    public string Zip(string path, string entryName)
    {
        string file = Path.Combine(Served, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        using (ZipArchive zip = ZipFile.Open(file, ZipArchiveMode.Create))
        {
            ZipArchiveEntry entry = zip.CreateEntry(entryName);
            // The upper 16 bits of ExternalAttributes carry the Unix mode. Octal 100755 is a
            // regular file with rwxr-xr-x, which extraction on Unix can restore as the execute
            // bit.
            entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
            using (StreamWriter w = new StreamWriter(entry.Open()))
                w.Write("#!/bin/sh\ntouch \"$0.started\"\n");
        }
        return Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file)));
    }

    public void Manifest(string path, string latest, string minAllowed, string zip, string sha256)
    {
        // A null zip leaves the url key out of the win object.
        string url = zip == null ? "" : "\"url\": \"" + Url + zip + "\", ";
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Served, path)));
        File.WriteAllText(Path.Combine(Served, path), "{ \"latest\": \"" + latest + "\", \"minAllowed\": \"" + minAllowed
            + "\", \"win\": { " + url + "\"sha256\": \"" + sha256 + "\" } }");
    }

    // Plays the components as a scene; returns what they logged. Quit tells whether Application.Quit() was called.
    public string Play(params MonoBehaviour[] components)
    {
        // Debug.Log and LogError write through Console, so both streams are gathered into one log.
        // The finally block restores the writers even if Play throws.
        TextWriter stdout = Console.Out, stderr = Console.Error;
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        Console.SetError(log);
        try
        {
            Quit = Scene.Play(components);
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
        return log.ToString();
    }

    // Whether the exe at this path was started (its mark appears within a few seconds).
    public static bool Started(string exe)
    {
        // Polls up to 100 times at 50 ms, about five seconds, since the started process runs on
        // its own.
        for (int i = 0; i < 100 && !File.Exists(exe + ".started"); i++)
            Thread.Sleep(50);
        return File.Exists(exe + ".started");
    }

    public void Dispose()
    {
        listener.Close();
        try { Directory.Delete(root, true); } catch { }
    }
}
