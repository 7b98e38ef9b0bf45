using System.Buffers.Text;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using LorreVex.Licensing;
using LorreVex.UI.ViewModels;
using Xunit;

namespace LorreVex.Tests;

public class LicensingTests
{
    [Fact]
    public async Task ActivationAgainstTheStandInServerIsRefusedAndLeavesNoLicence()
    {
        var manager = new LicenseManager(TestData.NewFolder());
        int port = FreePort();
        // The using disposes the process handle, but only Kill in the finally stops the server.
        using var server = StartStandIn(port);
        try
        {
            var settings = new AppSettings { LicenseEndpoint = $"http://127.0.0.1:{port}/" };
            var service = new HttpsLicenseService(new HttpClient { Timeout = TimeSpan.FromSeconds(20) }, settings.LicenseEndpoint);
            const string code = "ABCD-EFGH-2345-WXYZ";
            Assert.True(HttpsLicenseService.LooksLikePurchaseCode(code));

            // The activation request goes to a server on loopback at the chosen port.
            var r = await service.ActivateAsync(code, manager.MachineId);

            Assert.False(r.Success);
            Assert.Null(r.LicenseKey);
            Assert.Contains("stand-in", r.Message);   // the server's own answer, not a network failure
            if (r.Success && r.LicenseKey is { } key) manager.Activate(key);   // as LicenseViewModel does
            Assert.False(manager.Status.IsLicensed);
        }
        finally { server.Kill(); }
    }

    [Fact]
    public void UnlicensedRefusesExportAndSaysWhy()
    {
        var manager = new LicenseManager(TestData.NewFolder());

        Assert.False(manager.Status.IsLicensed);
        Assert.False(manager.Allows(Feature.Export));
        Assert.Contains("licence", LicenseManager.Explain(Feature.Export));
        // 20L << 30 is 20 × 2^30 bytes, which the message shows as "20.0 GB".
        Assert.Contains("20.0 GB", manager.SizeProblem(20L << 30));
    }

    [Fact]
    public void KeySignedByAnyoneButTheMakerIsRefused()
    {
        var manager = new LicenseManager(TestData.NewFolder());
        using var forger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        byte[] terms = Encoding.UTF8.GetBytes(
            $$"""{"edition":"Professional","name":"X","machine":"{{manager.MachineId}}","features":["Export","RepairSafe"]}""");
        // Key layout: "LVX-", Base64Url of the terms JSON, ".", Base64Url of a SHA-256 ECDSA
        // signature. The terms name this machine, so the refusal can rest only on the signer.
        string key = "LVX-" + Base64Url.EncodeToString(terms) + "." + Base64Url.EncodeToString(forger.SignData(terms, HashAlgorithmName.SHA256));

        // A non-null result is the refusal; status and features must stay unlicensed after it.
        Assert.NotNull(manager.Activate(key));
        Assert.False(manager.Status.IsLicensed);
        Assert.False(manager.Allows(Feature.Export));
    }

    private static int FreePort()
    {
        // Port 0 lets the system pick a free port; the listener is stopped so the server can bind
        // it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Starts stubs/licence-server/server.py on the port and waits until it accepts connections.</summary>
    private static Process StartStandIn(int port)
    {
        string script = "";
        // Walks up from the test binaries until an ancestor folder holds the script.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null && script == ""; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "stubs", "licence-server", "server.py")))
                script = Path.Combine(dir.FullName, "stubs", "licence-server", "server.py");
        var p = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { script, port.ToString() }, UseShellExecute = false })!;
        // Polls every 100 ms for up to 15 s. Once the deadline passes or python3 has exited, the
        // filter no longer matches and the SocketException reaches the test.
        for (var until = DateTime.UtcNow.AddSeconds(15); ; Thread.Sleep(100))
        {
            try { using var c = new TcpClient(); c.Connect(IPAddress.Loopback, port); return p; }
            catch (SocketException) when (DateTime.UtcNow < until && !p.HasExited) { }
        }
    }
}
