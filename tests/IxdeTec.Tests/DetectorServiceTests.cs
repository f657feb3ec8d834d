/*
 * Runs MainForm against the ScanService listener on port 5081. xUnit makes a fresh instance for
 * each test, so every test gets its own release file, service and captured console. The
 * constructor writes a release record with minimum and latest set to 1.0.0, redirects the console
 * and starts the listener. The listener reads the release file on each request, so a test can
 * rewrite the record before it builds the form. Dispose closes the listener and deletes the file.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace IxdeTec.Tests;

/// <summary>
/// MainForm against stubs/ScanService at the ApiBaseUrl of the tests' App.config.
/// </summary>
public class DetectorServiceTests : IDisposable
{
    private readonly string versionFile = Path.GetTempFileName();
    private readonly StringWriter serviceOutput = new();
    private readonly HttpListener service;

    public DetectorServiceTests()
    {
        WriteRelease("1.0.0", "1.0.0");
        // The service prints its prefix and one "Scan {id}: {json}" line per accepted scan;
        // capturing these lines lets the send test find the id that the service issued.
        Console.SetOut(serviceOutput);
        service = ScanService.Program.Start("http://127.0.0.1:5081/", versionFile);
    }

    public void Dispose()
    {
        service.Close();
        File.Delete(versionFile);
    }

    /// <summary>
    /// The releaseDate and downloadUrl values are fixed here, and they appear verbatim in the
    /// messages that the theory expects.
    /// </summary>
    private void WriteRelease(string minimum, string latest) => File.WriteAllText(versionFile,
        $"{{\"latestVersion\":\"{latest}\",\"minimumSupportedVersion\":\"{minimum}\",\"releaseDate\":\"2026-12-01\",\"downloadUrl\":\"http://127.0.0.1:5081/get\"}}");

    /// <summary>Shows the form and runs its posted work until its controls' text holds the part.</summary>
    private static string WaitFor(Form form, string part)
    {
        form.Show();
        var text = "";
        // At most 500 rounds of 20 ms, about ten seconds. If the part never appears, the last text
        // is still returned, so the caller's Assert.Contains fails and shows what the form
        // actually says.
        for (var tries = 0; tries < 500 && !text.Contains(part); tries++)
        {
            // Pumping the message loop on this thread is what lets Load and the awaited
            // continuations posted to the UI thread run.
            Application.DoEvents();
            Thread.Sleep(20);
            text = string.Join("\n", form.Controls.Cast<Control>().Select(control => control.Text));
        }

        return text;
    }

    private static Button SendButton(Form form) => form.Controls.OfType<Button>().Single(button => button.Text == "Send scan");

    [Fact]
    public void SendScanShowsTheIdThatTheServiceGave()
    {
        using var form = new MainForm();
        form.Show();
        SendButton(form).PerformClick();
        var text = WaitFor(form, " sent;");

        // For "Scan abc: {...}", splitting on space and colon gives "Scan", "abc", ..., so index 1
        // is the id. The prefix line starts with "http", so Single finds exactly the one scan
        // line.
        var scanId = serviceOutput.ToString().Split('\n').Single(line => line.StartsWith("Scan ")).Split(' ', ':')[1];
        // The service answers with 900 seconds, and 900 / 60 = 15.
        Assert.Contains($"Scan {scanId} sent; it stays valid for 15 minutes.", text);
    }

    [Theory]
    [InlineData("1.0.0", "1.1.0", "Update available: 1.1.0, released 2026-12-01, at http://127.0.0.1:5081/get.", true)]
    [InlineData("1.0.1", "1.1.0", "This version is no longer supported. Update to 1.1.0 at http://127.0.0.1:5081/get.", false)]
    public void VersionCheckTellsAnUpdateFromAnUnsupportedVersion(string minimum, string latest, string expected, bool sendEnabled)
    {
        // Written before the form exists, so the form's first version request already reads this
        // record.
        WriteRelease(minimum, latest);
        using var form = new MainForm();

        Assert.Contains(expected, WaitFor(form, expected));
        Assert.Equal(sendEnabled, SendButton(form).Enabled);
    }

    [Fact]
    public void WithTheServiceDownCheckAndSendSaySoAndSendingStaysOn()
    {
        // Closed before the form is built, so both the version request and the scan post fail to
        // connect.
        service.Close();
        using var form = new MainForm();
        Assert.Contains("The version check failed", WaitFor(form, "The version check failed"));
        // Unlike an unsupported version, a failed check leaves sending enabled.
        Assert.True(SendButton(form).Enabled);

        SendButton(form).PerformClick();
        Assert.Contains("Sending the scan failed", WaitFor(form, "Sending the scan failed"));
        Assert.True(SendButton(form).Enabled);
    }
}
