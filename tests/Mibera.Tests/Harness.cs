using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Mibera.Tests;

// Runs the built stand-ins: the server, and the client in its host, spoken to through standard input and output.
static class Built
{
    public static readonly string Repo = Up(AppContext.BaseDirectory);
    // The configuration this test was built in, so the stand-ins come from the same build.
    static readonly string Config = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/', '\\')));

    static string Up(string dir)
    {
        var d = new DirectoryInfo(dir);
        while (!File.Exists(Path.Combine(d.FullName, "Program.slnx"))) d = d.Parent;
        return d.FullName;
    }

    public static Process Run(string project, IEnumerable<string> args)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        info.ArgumentList.Add(Path.Combine(Repo, "stubs", project, "bin", Config, "net10.0", project + ".dll"));
        foreach (string a in args) info.ArgumentList.Add(a);
        var p = Process.Start(info);
        p.ErrorDataReceived += (_, _) => { };
        p.BeginErrorReadLine();
        return p;
    }

    public static void Stop(Process p)
    {
        if (!p.HasExited && !p.WaitForExit(3000)) p.Kill(true);
        p.Dispose();
    }
}

sealed class ServerProc : IDisposable
{
    public string Url;
    Process _p;

    public static ServerProc Start(params string[] flags)
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        var s = new ServerProc { Url = "http://127.0.0.1:" + port };
        s._p = Built.Run("Server", new[] { port.ToString() }.Concat(flags));
        // It says where it listens once it does.
        s._p.StandardOutput.ReadLine();
        return s;
    }

    public void Dispose() => Built.Stop(_p);
}

sealed class ClientProc : IDisposable
{
    Process _p;
    readonly List<string> _lines = new();
    int _read, _asked;

    public static ClientProc Start(string serverUrl, params string[] flags)
    {
        var c = new ClientProc();
        string data = Directory.CreateTempSubdirectory().FullName;
        c._p = Built.Run("Player", new[] { "-server", serverUrl + "/mibera", "-auth", serverUrl, "-profile", "t" + Guid.NewGuid().ToString("N")[..10],
            "-data", data, "-lang", "en" }.Concat(flags));
        c._p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (c._lines) { c._lines.Add(e.Data); Monitor.PulseAll(c._lines); } };
        c._p.BeginOutputReadLine();
        return c;
    }

    public void Send(string cmd)
    {
        // Both answer with lines closed by a lone dot.
        if (cmd == "screen" || cmd == "objects") Interlocked.Increment(ref _asked);
        _p.StandardInput.WriteLine(cmd);
        _p.StandardInput.Flush();
    }

    // What the host printed since the last call, up to the end of the screen it is asked for; each line ends with \n.
    public string Screen()
    {
        Send("screen");
        lock (_lines)
        {
            for (int end = _read, dots = 0; ; end++)
            {
                while (end >= _lines.Count)
                    if (_p.HasExited || !Monitor.Wait(_lines, 20000)) return "";
                if (_lines[end] == "." && ++dots == _asked)
                {
                    string text = string.Concat(_lines.Skip(_read).Take(end - _read).Select(l => l + "\n"));
                    _read = end + 1;
                    _asked = 0;
                    return text;
                }
            }
        }
    }

    public bool WaitFor(string text, double seconds)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            if (Screen().Contains(text)) return true;
            Thread.Sleep(300);
        }
        return false;
    }

    // The English text of a key as the client shows it, cut before its first placeholder.
    public static string T(string key)
    {
        var en = JObject.Parse(File.ReadAllText(Path.Combine(Built.Repo, "001_Mibera", "Resources", "Lang", "en.json")));
        string s = (string)en[key] ?? key;
        return s.Split('{')[0].Trim();
    }

    public void Dispose()
    {
        if (!_p.HasExited) Send("quit");
        Built.Stop(_p);
    }
}
