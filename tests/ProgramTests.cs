/*
 * Runs the built program from its own temporary copy through PluginProcess and waits for "Plugin
 * started" in plugin.log. It then checks the program from outside: responses over TLS on port
 * 3883, log text, the edited config file and exit codes.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using WebSocketsCmd;
using Xunit;

// The tests that start the program share port 3883, so none of them runs in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ProgramTests
{
    [Fact]
    public void ServesTheFilesOfItsFolderOverTls()
    {
        using (PluginProcess plugin = new PluginProcess().Start("0"))
        {
            Assert.True(plugin.WaitFor("Plugin started"));
            // The body must equal the copied file byte for byte, not just come with a 200.
            Assert.Equal(200, PluginProcess.Get("/WebSockets.dll", out byte[] body, out X509Certificate2 certificate));
            Assert.Equal(File.ReadAllBytes(Path.Combine(plugin.Dir, "WebSockets.dll")), body);
            // The certificate is the one the client captured in its validation callback during the
            // handshake.
            Assert.Equal("CN=localhost", certificate.Subject);
            Assert.Equal(404, PluginProcess.Get("/missing.txt", out body, out certificate));
            // A connection that fails is logged, and the server goes on.
            using (TcpClient plain = new TcpClient("127.0.0.1", 3883))
            {
                // Three raw bytes instead of a TLS handshake make the server's authentication
                // fail. The logger tags that error "[WebServer]", and the next request shows that
                // the accept loop still runs.
                plain.GetStream().Write(new byte[] { 1, 2, 3 }, 0, 3);
            }
            Assert.True(plugin.WaitFor("[WebServer]"));
            Assert.Equal(200, PluginProcess.Get("/ico.ico", out body, out certificate));
            Assert.Contains("Successfully loaded certificate", plugin.Log);
        }
    }

    [Fact]
    public void ExitsWithAnErrorWhenThePortIsTaken()
    {
        // Binding the port first makes the program's own listen fail. The test expects no start
        // message, a nonzero exit code and a SocketException in the log.
        TcpListener holder = new TcpListener(IPAddress.Loopback, 3883);
        holder.Start();
        try
        {
            using (PluginProcess plugin = new PluginProcess().Start("0"))
            {
                Assert.False(plugin.WaitFor("Plugin started"));
                Assert.NotEqual(0, plugin.Process.ExitCode);
                Assert.Contains("SocketException", plugin.Log);
            }
        }
        finally
        {
            // Freed in finally so that a failed assertion does not leave 3883 bound for the
            // following tests.
            holder.Stop();
        }
    }

    [Fact]
    public void PutsBackAMissingStartupSetting()
    {
        const string Startup = "<add key=\"Startup\" value=\"0\" />";
        using (PluginProcess plugin = new PluginProcess())
        {
            // Removing the exact setting text is expected to make AppConfig.Config add Startup
            // back as "0" and save the file before the program starts serving.
            File.WriteAllText(plugin.ConfigPath, File.ReadAllText(plugin.ConfigPath).Replace(Startup, ""));
            Assert.True(plugin.Start("0").WaitFor("Plugin started"));
            Assert.Contains(Startup, File.ReadAllText(plugin.ConfigPath));
        }
    }

    [Fact]
    public void StartupPicksTheCertificateLoader()
    {
        // Runs a fresh copy with every value="0" attribute in the config replaced by the given
        // value, then returns the certificate presented for "/".
        X509Certificate2 Presented(string startup)
        {
            using (PluginProcess plugin = new PluginProcess())
            {
                File.WriteAllText(plugin.ConfigPath, File.ReadAllText(plugin.ConfigPath).Replace("value=\"0\"", "value=\"" + startup + "\""));
                plugin.Start("0");
                Assert.True(plugin.WaitFor("Plugin started"));
                PluginProcess.Get("/", out _, out X509Certificate2 certificate);
                return certificate;
            }
        }

        const string EcdsaWithSha1 = "1.2.840.10045.4.1", EcdsaWithSha256 = "1.2.840.10045.4.3.2";
        // Each call uses its own program copy, so a matching thumbprint for 9 and 0 means the
        // certificate for those values is fixed rather than made per run. An unhandled value like
        // 9 is expected to give the shipped certificate, not the ones for 1 or 2.
        X509Certificate2 sha1 = Presented("1"), sha256 = Presented("2"), advanced = Presented("3"), other = Presented("9"), shipped = Presented("0");
        Assert.Equal(EcdsaWithSha1, sha1.SignatureAlgorithm.Value);
        Assert.Equal(EcdsaWithSha256, sha256.SignatureAlgorithm.Value);
        Assert.Equal(EcdsaWithSha256, advanced.SignatureAlgorithm.Value);
        Assert.Equal(shipped.Thumbprint, other.Thumbprint);
        Assert.NotEqual(sha1.Thumbprint, other.Thumbprint);
        Assert.NotEqual(sha256.Thumbprint, other.Thumbprint);
    }

    [Fact]
    public void ShowsATrayIconAndKeepsServingWhenItCannot()
    {
        // With empty arguments and ico.ico present, nothing is expected under the
        // "[Program.CheckStarted]" tag.
        using (PluginProcess plugin = new PluginProcess().Start(""))
        {
            Assert.True(plugin.WaitFor("Plugin started"));
            Assert.DoesNotContain("[Program.CheckStarted]", plugin.Log);
        }
        using (PluginProcess plugin = new PluginProcess())
        {
            // Without the icon, an error is expected under that tag, while the server still starts
            // and answers.
            File.Delete(Path.Combine(plugin.Dir, "ico.ico"));
            plugin.Start("");
            Assert.True(plugin.WaitFor("Plugin started"));
            Assert.Contains("[Program.CheckStarted]", plugin.Log);
            Assert.Equal(200, PluginProcess.Get("/WebSockets.dll", out _, out _));
        }
    }

    [Fact]
    public void ASecondCopyStopsTheFirst()
    {
        using (PluginProcess first = new PluginProcess(), second = new PluginProcess())
        {
            // Started through a copy of the mono binary that has the exe's name, the process name it has on Windows.
            string mono = Path.Combine(first.Dir, Program.APP_NAME);
            // Both copies run under this one binary, so the second start is expected to make the
            // first exit within ten seconds. The request after that must then be answered by the
            // second copy.
            File.Copy("/usr/bin/mono", mono);
            Assert.True(first.Start("0", mono).WaitFor("Plugin started"));
            Assert.True(second.Start("0", mono).WaitFor("Plugin started"));
            Assert.True(first.Process.WaitForExit(10000));
            Assert.Equal(200, PluginProcess.Get("/WebSockets.dll", out _, out _));
        }
    }

    [Fact]
    public void ConvertToUnsecureStringReadsASecureString()
    {
        SecureString secure = new SecureString();
        foreach (char c in "pass word")
        {
            secure.AppendChar(c);
        }
        // The space must survive the conversion, and a null argument is expected to throw
        // ArgumentNullException.
        Assert.Equal("pass word", Program.ConvertToUnsecureString(secure));
        Assert.Throws<ArgumentNullException>(() => Program.ConvertToUnsecureString(null));
    }
}
