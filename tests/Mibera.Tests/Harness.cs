using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Mibera.Tests;

// The built server stand-in and host, run as a player would run them: each in its own process.
static class Built
{
    static readonly DirectoryInfo Out = new(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));

    public static string Repo
    {
        get
        {
            var dir = Out;
            while (!File.Exists(Path.Combine(dir.FullName, "Program.slnx"))) dir = dir.Parent;
            return dir.FullName;
        }
    }

    // Same configuration and framework as the tests themselves: bin/<Configuration>/<framework>.
    public static string Dll(string project) =>
        Path.Combine(Repo, "stubs", project, "bin", Out.Parent.Name, Out.Name, project + ".dll");

    public static Process Run(string dll, string args, Action<string> line, string locale = null)
    {
        var start = new ProcessStartInfo("dotnet", $"\"{dll}\" {args}")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, StandardOutputEncoding = Encoding.UTF8,
        };
        if (locale != null) start.Environment["LC_ALL"] = locale;
        var p = Process.Start(start);
        p.OutputDataReceived += (_, e) => { if (e.Data != null) line(e.Data); };
        p.ErrorDataReceived += (_, e) => { };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    static readonly JObject En = JObject.Parse(File.ReadAllText(Path.Combine(Repo, "001_Mibera", "Resources", "Lang", "en.json")));

    // A label as the client writes it with -lang en: its text, or the key while the file lacks it.
    public static string T(string key, params object[] pairs)
    {
        string s = (string)En[key] ?? key;
        for (int i = 0; i + 1 < pairs.Length; i += 2) s = s.Replace("{" + pairs[i] + "}", pairs[i + 1].ToString());
        return s;
    }

    public static void Stop(Process p)
    {
        if (!p.HasExited && !p.WaitForExit(5000)) p.Kill(true);
        p.Dispose();
    }
}

sealed class ServerProc : IDisposable
{
    public string Url;
    readonly ConcurrentQueue<string> _out = new();
    Process _p;

    public static ServerProc Start(params string[] flags)
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        var s = new ServerProc { Url = "http://127.0.0.1:" + port };
        s._p = Built.Run(Built.Dll("Server"), port + " " + string.Join(" ", flags), s._out.Enqueue);
        // Ready once it takes connections.
        for (var until = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(100))
        {
            try { using var probe = new TcpClient("127.0.0.1", port); return s; }
            catch (SocketException) when (DateTime.UtcNow < until) { }
        }
    }

    // What it printed so far: the e-mail codes are there.
    public string Output() => string.Join("\n", _out);

    public void Dispose()
    {
        _p.Kill(true);
        _p.Dispose();
    }
}

sealed class ClientProc : IDisposable
{
    readonly BlockingCollection<string> _lines = new();
    Process _p;

    // Its own data folder, so the settings of one client never reach another; a -data among the
    // flags comes first and wins, for a device started again.
    public static ClientProc Start(string serverUrl, params string[] flags) => StartUnder(null, serverUrl, flags);

    // As on a device whose locale is the one given (LC_ALL), for the number formats.
    public static ClientProc StartUnder(string locale, string serverUrl, params string[] flags)
    {
        var c = new ClientProc();
        string data = Directory.CreateTempSubdirectory().FullName;
        c._p = Built.Run(Built.Dll("Player"), $"-server {serverUrl}/mibera -auth {serverUrl} " + string.Join(" ", flags) + $" -data \"{data}\"", c._lines.Add, locale);
        return c;
    }

    public void Send(string cmd)
    {
        _p.StandardInput.WriteLine(cmd);
        _p.StandardInput.Flush();
    }

    // What the host lists as shown (or, with "objects", the models), one line each, up to its closing ".".
    public string Screen(string cmd = "screen")
    {
        while (_lines.TryTake(out _)) { }
        Send(cmd);
        var sb = new StringBuilder();
        while (_lines.TryTake(out string line, 10000) && line != ".") sb.AppendLine(line);
        return sb.ToString();
    }

    public bool WaitFor(string text, double seconds)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!_p.HasExited)
        {
            if (Screen().Contains(text)) return true;
            if (DateTime.UtcNow > until) return false;
            Thread.Sleep(250);
        }
        return false;
    }

    public bool Exited(double seconds) => _p.WaitForExit(TimeSpan.FromSeconds(seconds));

    public void Dispose()
    {
        if (!_p.HasExited) Send("quit");
        Built.Stop(_p);
    }
}
