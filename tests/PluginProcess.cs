using System;
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using WebSocketsCmd;

/// <summary>
/// Runs the built program the way a user starts it, from a copy of the build output that the test owns.
/// </summary>
sealed class PluginProcess : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "plugin-test-" + Guid.NewGuid().ToString("N"));

    public string ConfigPath => Path.Combine(Dir, Program.APP_NAME + ".exe.config");

    public string Log => File.Exists(Path.Combine(Dir, "plugin.log")) ? File.ReadAllText(Path.Combine(Dir, "plugin.log")) : "";

    public Process Process;

    public PluginProcess()
    {
        Directory.CreateDirectory(Dir);
        foreach (string name in new[] { Program.APP_NAME + ".exe", Program.APP_NAME + ".exe.config", "WebSockets.dll", "ico.ico" })
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(Dir, name));
        }
    }

    /// <summary>Starts the program with mono, or with the named copy of the mono binary.</summary>
    public PluginProcess Start(string arguments, string mono = "mono")
    {
        ProcessStartInfo info = new ProcessStartInfo(mono, "\"" + Path.Combine(Dir, Program.APP_NAME + ".exe") + "\" " + arguments) { UseShellExecute = false };
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        Process = Process.Start(info);
        return this;
    }

    /// <summary>Waits until the log holds the text, or the program has exited; true if the log holds it.</summary>
    public bool WaitFor(string text)
    {
        for (int i = 0; i < 300 && !Process.HasExited && !Log.Contains(text); i++)
        {
            Thread.Sleep(100);
        }
        return Log.Contains(text);
    }

    /// <summary>Sends GET over TLS to the program; returns the status code, the body and the server's certificate.</summary>
    public static int Get(string path, out byte[] body, out X509Certificate2 certificate)
    {
        X509Certificate2 presented = null;
        using (TcpClient client = new TcpClient("127.0.0.1", 3883))
        using (SslStream ssl = new SslStream(client.GetStream(), false, (sender, cert, chain, errors) => (presented = new X509Certificate2(cert.GetRawCertData())) != null))
        {
            ssl.AuthenticateAsClient("localhost");
            byte[] request = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: localhost\r\n\r\n");
            ssl.Write(request, 0, request.Length);
            MemoryStream response = new MemoryStream();
            ssl.CopyTo(response);
            string head = Encoding.ASCII.GetString(response.ToArray());
            int end = head.IndexOf("\r\n\r\n") + 4;
            body = new byte[response.Length - end];
            Array.Copy(response.ToArray(), end, body, 0, body.Length);
            certificate = presented;
            return int.Parse(head.Split(' ')[1]);
        }
    }

    public void Dispose()
    {
        if (Process != null && !Process.HasExited)
        {
            Process.Kill();
            Process.WaitForExit();
        }
        Directory.Delete(Dir, true);
    }
}
