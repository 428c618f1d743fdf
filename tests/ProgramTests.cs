using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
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
            Assert.Equal(200, PluginProcess.Get("/WebSockets.dll", out byte[] body, out X509Certificate2 certificate));
            Assert.Equal(File.ReadAllBytes(Path.Combine(plugin.Dir, "WebSockets.dll")), body);
            Assert.Equal("CN=localhost", certificate.Subject);
            Assert.Equal(404, PluginProcess.Get("/missing.txt", out body, out certificate));
            Assert.Contains("Successfully loaded certificate", plugin.Log);
        }
    }

    [Fact]
    public void ExitsWithAnErrorWhenThePortIsTaken()
    {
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
            holder.Stop();
        }
    }

    [Fact]
    public void PutsBackAMissingStartupSetting()
    {
        using (PluginProcess plugin = new PluginProcess())
        {
            XmlDocument config = new XmlDocument();
            config.Load(plugin.ConfigPath);
            XmlNode setting = config.SelectSingleNode("//appSettings/add[@key='Startup']");
            setting.ParentNode.RemoveChild(setting);
            config.Save(plugin.ConfigPath);

            plugin.Start("0");
            Assert.True(plugin.WaitFor("Plugin started"));
            config.Load(plugin.ConfigPath);
            Assert.Equal("0", config.SelectSingleNode("//appSettings/add[@key='Startup']/@value")?.Value);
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
        Assert.Equal("pass word", Program.ConvertToUnsecureString(secure));
        Assert.Throws<ArgumentNullException>(() => Program.ConvertToUnsecureString(null));
    }
}
