using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Mibera.Tests;

// The built stand-in server and host, run as processes on a free loopback port.
static class Built
{
    public static readonly string Repo = Up(AppContext.BaseDirectory);
    // Debug or Release, as this test project was built.
    static readonly string Config = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
    static readonly JObject En = JObject.Parse(File.ReadAllText(Path.Combine(Repo, "001_Mibera", "Resources", "Lang", "en.json")));

    static string Up(string dir) => File.Exists(Path.Combine(dir, "Program.slnx")) ? dir : Up(Path.GetDirectoryName(dir.TrimEnd('/', '\\')));

    public static Process Run(string project, IEnumerable<string> args, Action<string> stdout, Action<string> stderr)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(Repo, "stubs", project, "bin", Config, "net10.0", project + ".dll"));
        foreach (string a in args) info.ArgumentList.Add(a);
        var p = Process.Start(info);
        p.OutputDataReceived += (_, e) => { if (e.Data != null) stdout(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) stderr(e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // A label as the client writes it with -lang en: its text, or the key when the file lacks it.
    public static string T(string key, params object[] pairs)
    {
        string s = (string)En[key] ?? key;
        for (int i = 0; i + 1 < pairs.Length; i += 2) s = s.Replace("{" + pairs[i] + "}", pairs[i + 1].ToString());
        return s;
    }
}

sealed class ServerProc : IDisposable
{
    public string Url;
    readonly ConcurrentQueue<string> _out = new();
    Process _p;

    public static ServerProc Start(params string[] flags)
    {
        var s = new ServerProc();
        int port = Built.FreePort();
        s.Url = "http://127.0.0.1:" + port;
        s._p = Built.Run("Server", new[] { port.ToString() }.Concat(flags), s._out.Enqueue, s._out.Enqueue);
        for (int i = 0; i < 200 && !s.Output().Contains("game API on"); i++) Thread.Sleep(50);
        return s;
    }

    // What the server printed so far (the e-mail codes among it).
    public string Output() => string.Join("\n", _out);

    public void Dispose()
    {
        if (!_p.HasExited) _p.Kill(true);
        _p.Dispose();
    }
}

sealed class ClientProc : IDisposable
{
    readonly BlockingCollection<string> _out = new();
    readonly ConcurrentQueue<string> _log = new();
    Process _p;

    // Without a server url the client starts with no -server and -auth (the lab needs none). A -data
    // among the flags wins over the fresh data folder given here.
    public static ClientProc Start(string serverUrl, params string[] flags)
    {
        var c = new ClientProc();
        var args = serverUrl == null ? new List<string>() : new List<string> { "-server", serverUrl + "/mibera", "-auth", serverUrl };
        args.AddRange(flags);
        args.AddRange(new[] { "-data", Directory.CreateTempSubdirectory().FullName });
        c._p = Built.Run("Player", args, c._out.Add, c._log.Enqueue);
        return c;
    }

    // The host's answer: one line, or the lines of a listing up to its ".".
    public string Send(string cmd)
    {
        if (_p.HasExited) return "";
        _p.StandardInput.WriteLine(cmd);
        var lines = new List<string>();
        while (cmd != "quit" && _out.TryTake(out string line, 10000))
        {
            if (line == ".") break;
            lines.Add(line);
            if (cmd != "screen" && cmd != "objects") break;
        }
        return string.Join("\n", lines);
    }

    public string Screen() => Send("screen");

    // True once the text is on the screen, or in what the client logged.
    public bool WaitFor(string text, double seconds)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            if (_log.Any(l => l.Contains(text)) || Screen().Contains(text)) return true;
            Thread.Sleep(200);
        }
        return false;
    }

    public void Dispose()
    {
        Send("quit");
        if (!_p.WaitForExit(5000)) _p.Kill(true);
        _p.Dispose();
    }
}
