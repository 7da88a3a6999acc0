/*
 * Runs infrastructure recon against a local HTTP server script from the stubs folder. The
 * constructor picks a free loopback port, starts the script under pwsh and waits for its first
 * output line. It then writes Config/endpoints.json so every recon source points at that server.
 * Dispose kills the server's process tree and deletes endpoints.json and secrets.json from the
 * shared Config folder. One test goes through the window with a Shodan key; the other calls
 * OsintCliService directly with a failing RDAP bootstrap URL and crt.sh URL.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using OsintBrowserManager.App.Services;

namespace OsintBrowserManager.Tests;

/// <summary>Recon against the stand-in server of stubs/, on a free port of 127.0.0.1.</summary>
public sealed class ReconTests : IDisposable
{
    private readonly Process _server;
    private readonly string _base;

    public ReconTests()
    {
        // Port 0 makes the OS pick a free port; the listener is stopped at once so the server can
        // bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _base = $"http://127.0.0.1:{port}";
        _server = Process.Start(new ProcessStartInfo("pwsh", $"-NoProfile -File {Env.Stubs}/recon-server.ps1 -Port {port}") { RedirectStandardOutput = true })!;
        // The server's first output line is taken as its ready signal, so requests don't start
        // before it answers.
        _server.StandardOutput.ReadLine();
        Endpoints(_base + "/bootstrap/dns.json", _base + "/crtsh");
    }

    /// <summary>
    /// Only the bootstrap and crt.sh URLs vary, which lets a test make those two sources fail.
    /// </summary>
    private void Endpoints(string bootstrap, string crtSh) =>
        File.WriteAllText(Path.Combine(Env.Root, "Config", "endpoints.json"), System.Text.Json.JsonSerializer.Serialize(new
        {
            dohUrl = _base + "/dns-query", rdapBootstrapUrl = bootstrap, rdapFallbackUrl = _base + "/rdap", crtShUrl = crtSh, shodanUrl = _base,
        }));

    public void Dispose()
    {
        // Killing the entire tree also stops any process that pwsh started.
        _server.Kill(entireProcessTree: true);
        File.Delete(Path.Combine(Env.Root, "Config", "endpoints.json"));
        File.Delete(Path.Combine(Env.Root, "Config", "secrets.json"));
    }

    [AvaloniaFact]
    public async Task RunRecon_OnAPastedUrl_PrintsEveryPassiveSource()
    {
        Env.Fresh();
        // With a key present, the Shodan port lines are expected in the output.
        File.WriteAllText(Path.Combine(Env.Root, "Config", "secrets.json"), "{\"shodanApiKey\":\"k\"}");
        var window = await Gui.OpenAsync();
        var results = window.Get<TextBox>("ReconResultsBox");
        window.Get<Button>("RunReconButton").Press();
        // An empty domain box is rejected at once, so no wait is needed.
        Assert.Equal("Enter a domain first (e.g. example.com).", results.Text);

        // The padded URL with its scheme and path is reduced to its host, as the header line
        // awaited below shows.
        window.Get<TextBox>("ReconDomainBox").Text = " https://northwind-lab.test/about ";
        window.Get<Button>("RunReconButton").Press();
        await Gui.Until(() => results.Text!.StartsWith("PASSIVE INFRASTRUCTURE RECON: northwind-lab.test"));
        // A newline is required after each expected line so it matches whole, and one is added to
        // the text so the last line can match too.
        foreach (var line in new[]
        {
            "  MX     10 mail.northwind-lab.test.", "  Source:                      authoritative registry, direct",
            "  registration                 2019-04-02T10:15:00Z", "  17 unique subdomain(s) across 3 certificate(s)",
            "Subdomain resolution (5 resolved, 2 skipped (cap reached)):", "  www.northwind-lab.test           203.0.113.10, 2001:db8:10::1",
            "  2001:db8:10::1                           NORTHWIND-LAB-V6 (GB) [2001:db8:10:: - 2001:db8:10::ffff]",
            "  203.0.113.10     ports: 443, 80", "    443/tcp  nginx 1.24.0", "    500/udp  ",
        })
            Assert.Contains(line + "\n", results.Text + "\n");
        // The trailing spaces in this pattern target a resolution row, so the excluded subdomain
        // must not appear there.
        Assert.DoesNotContain("zz-legacy.northwind-lab.test  ", results.Text);
        window.Close();
    }

    [Fact]
    public async Task Recon_FallsBackToRdapOrg_WarnsForAFailingSource_ShodanNotConfigured()
    {
        Env.Fresh();
        // Both URLs are changed to unknown paths, so RDAP must fall back and certificate
        // transparency reports a 404.
        Endpoints(_base + "/no-bootstrap.json", _base + "/no-crtsh");
        var result = await new OsintCliService().InfraReconAsync("northwind-lab.test");

        Assert.Equal(("rdap.org", 2), (result.Rdap.Provider, result.Rdap.Events.Count));
        Assert.False(result.CertificateTransparency.Available);
        Assert.Contains("404", result.CertificateTransparency.Reason);
        Assert.Equal(new[] { "203.0.113.10" }, result.Dns.Records["A"]);
        // Env.Fresh writes no secrets.json and Dispose deletes it after each test, so no Shodan
        // key is set and no lookups run.
        Assert.False(result.ShodanConfigured);
        Assert.Empty(result.ShodanLookups);
    }
}
