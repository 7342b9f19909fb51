/*
 * Exercises the setup from end to end: reading the embedded configuration, refusing incomplete
 * JSON, the built program's exit codes, a portable session's lifecycle, and the support window
 * driven through its buttons. Sessions and the window start real processes and temporary folders,
 * so the tests wait for them and check that disposal killed the process and removed the folder.
 */
using System.Diagnostics;
using System.Reflection;
using NorraRo.RustDesk.Setup;
using NorraRo.Soforthilfe;

namespace NorraRo.Soforthilfe.Tests;

public class SoforthilfeTests
{
    [Fact]
    public void ConfigurationIsReadFromTheEmbeddedServerJson()
    {
        var config = Program.Configuration();
        Assert.Equal("rustdesk.norraro.example", config.IdServer);
        Assert.Equal("rustdesk.norraro.example", config.RelayServer);
        Assert.Equal(44, config.PublicKey.Length);
    }

    [Fact]
    public void ConfigurationWithAnEmptyOrMissingValueIsRefused()
    {
        Assert.Throws<InvalidDataException>(() => SetupConfig.Parse("""{"IdServer":"a","RelayServer":"","PublicKey":"k"}"""));
        // A missing property keeps its empty default, so it fails the same way an empty one does.
        Assert.Throws<InvalidDataException>(() => SetupConfig.Parse("""{"IdServer":"a","RelayServer":"r"}"""));
    }

    [Theory]
    [InlineData("--check", 1)] // the stand-in RustDesk is not the approved RustDesk 1.5.0
    [InlineData("--unknown", 2)]
    public void CommandLine(string argument, int exitCode)
    {
        // Standard output is redirected so the test can assert that nothing is printed on either
        // exit path.
        var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NorraRo.Soforthilfe.exe"), argument) { UseShellExecute = false, RedirectStandardOutput = true };
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(exitCode, process.ExitCode);
        Assert.Equal("", output);
    }

    [Fact]
    public void SessionRunsTheConfiguredRustDeskUntilDisposed()
    {
        var config = Program.Configuration();
        var session = PortableSession.Start(config);
        // Assert.Single fails if the session left anything in its folder besides the one
        // executable.
        var file = Path.GetFileName(Assert.Single(Directory.GetFiles(session.Folder)));
        // This key fits in a file name, so the plain host=, relay=, key= form is expected,
        // including its trailing comma.
        Assert.Equal("rustdesk-host=rustdesk.norraro.example,relay=rustdesk.norraro.example,key=" + config.PublicKey + ",.exe", file);
        Thread.Sleep(500);
        Assert.True(session.IsRunning);
        var id = session.Process.Id;
        session.Dispose();
        // GetProcessById throws ArgumentException once no process has that id, which shows that
        // Dispose killed it.
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(id));
        Assert.False(Directory.Exists(session.Folder));
    }

    [Fact]
    public void SessionStartsWithAKeyThatAFileNameCannotHold()
    {
        // The '/' cannot appear in a file name, which forces the encoded config-string form of the
        // name.
        using var session = PortableSession.Start(SetupConfig.Parse("""{"IdServer":"id.example","RelayServer":"relay.example","PublicKey":"ab/cd+ef="}"""));
        Assert.Single(Directory.GetFiles(session.Folder));
        Thread.Sleep(500);
        Assert.True(session.IsRunning);
    }

    [Fact]
    public void WindowFollowsTheSession()
    {
        using var form = new SupportForm(Program.Configuration());
        form.Show();
        Control Find(string name) => form.Controls.Find(name, true)[0];
        var start = (Button)Find("StartSupport");
        var end = (Button)Find("EndSupport");
        // Reads the form's private session field by reflection to reach the running process.
        PortableSession Session() => (PortableSession)typeof(SupportForm).GetField("session", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
        void PumpUntil(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            // Polls for up to 30 seconds, pumping messages so the form's handlers run on this
            // thread; the final assert fails on a timeout.
            while (!done() && watch.Elapsed < TimeSpan.FromSeconds(30)) { Application.DoEvents(); Thread.Sleep(20); }
            Assert.True(done());
        }

        start.PerformClick();
        PumpUntil(() => end.Enabled);
        Assert.StartsWith("RustDesk ist geöffnet", Find("Status").Text);
        Assert.Equal("Support beenden", end.Text);

        // Killing the process from outside checks that the form notices an exit it did not cause.
        Session().Process.Kill();
        PumpUntil(() => Find("Status").Text == "Die Unterstützung wurde beendet.");
        Assert.Equal("Schließen", end.Text);

        start.PerformClick();
        PumpUntil(() => end.Text == "Support beenden");
        var session = Session();
        var id = session.Process.Id;
        end.PerformClick();
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(id));
        Assert.False(Directory.Exists(session.Folder));
        // Ending support with the button disposes the form as well as the session.
        Assert.True(form.IsDisposed);
    }
}
