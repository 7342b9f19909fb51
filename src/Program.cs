/*
 * Runs a portable remote-support launcher that reads its server settings from an embedded
 * server.json and either prints a self-check or opens a support window. With the sole argument
 * --check, it hashes the embedded rustdesk.exe against PayloadHash and writes a JSON summary to
 * the console. With no arguments, it opens SupportForm. The form starts a PortableSession on a
 * background thread and polls it every 500 ms. The session field and the starting flag, shared by
 * the button handlers, the timer and FormClosing, keep start and stop from overlapping.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using NorraRo.RustDesk.Setup;

namespace NorraRo.Soforthilfe;

internal static class Program
{
    internal const bool StandaloneSupportApproved = true;
    internal const bool VmTestOnly = false;
    internal const string PayloadHash = "8555777215510d83d2d61c9dc984e4fcc838bd7e79f9d18a42585431f5e8bb47";

    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            // Configuration is read before the arguments are checked, so a missing or unparsable
            // server.json makes even --check exit with 1.
            var config = Configuration();
            if (args.SequenceEqual(["--check"]))
            {
                // A hash mismatch throws here, so no JSON is printed and the exit code is 1.
                VerifyPayload();
                Console.WriteLine(JsonSerializer.Serialize(new
                {
                    Product = "NorraRo Soforthilfe", Version = "0.2.1",
                    RustDeskVersion = "1.5.0", PayloadShaPrefix = PayloadHash,
                    StandaloneSupportApproved, config.IdServer,
                    config.RelayServer, config.PublicKey,
                    IdPasswordFlow = true, UsesBackendTicket = false,
                    NoPortalAccount = false, NoSoftwareInstallation = false,
                    GuestCredentials = "standalone-id-password", PermanentAccess = false,
                    UnattendedAccess = false,
                    VmTestOnly
                }));
                return 0;
            }
            // Any arguments other than exactly --check exit with 2 without showing a window.
            if (args.Length > 0) return 2;
            ApplicationConfiguration.Initialize();
            Application.Run(new SupportForm(config));
            return 0;
        }
        catch (Exception)
        {
            // The error dialog appears only for an interactive start; runs with arguments report
            // failure through the exit code alone.
            if (args.Length == 0)
                MessageBox.Show("Soforthilfe konnte nicht gestartet werden. Bitte laden Sie die Datei erneut von NorraRo herunter.",
                    "NorraRo Soforthilfe", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Queries WMI through late-bound COM for each Win32_ComputerSystemProduct UUID and returns
    /// true only when one parses and equals the fixed GUID. Any COM or query failure returns false.
    /// </summary>
    internal static bool IsApprovedTestGuest()
    {
        dynamic? locator = null, service = null, products = null;
        try
        {
            var type = Type.GetTypeFromProgID("WbemScripting.SWbemLocator");
            locator = Activator.CreateInstance(type!);
            service = locator!.ConnectServer(".", "root\\cimv2");
            products = service.ExecQuery("SELECT UUID FROM Win32_ComputerSystemProduct");
            foreach (var product in products)
            {
                // The finally releases each enumerated product, including the one that triggers
                // the early return.
                try { if (Guid.TryParse((string)product.UUID, out var uuid) && uuid == new Guid("e3b76756-a1e3-4a45-8a5d-9d6bf1461c2c")) return true; }
                finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(product); }
            }
            return false;
        }
        catch { return false; }
        finally
        {
            // Releases run in reverse order of creation, and each is skipped if the failure
            // happened before that object existed.
            if (products is not null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(products);
            if (service is not null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(service);
            if (locator is not null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(locator);
        }
    }

    /// <summary>
    /// A missing resource becomes an InvalidDataException, which Main catches and turns into exit
    /// code 1 or the error dialog.
    /// </summary>
    internal static Stream Resource(string name) =>
        Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
        ?? throw new InvalidDataException("Eine Programmkomponente fehlt.");

    internal static SetupConfig Configuration()
    {
        using var resource = Resource("server.json");
        using var reader = new StreamReader(resource);
        return SetupConfig.Parse(reader.ReadToEnd());
    }

    internal static void VerifyPayload()
    {
        using var resource = Resource("rustdesk.exe");
        // The whole resource is streamed through SHA-256 and rendered as 64 lowercase hex
        // characters. The ordinal comparison therefore needs PayloadHash to be lowercase as well.
        var actual = Convert.ToHexStringLower(SHA256.HashData(resource));
        if (!actual.Equals(PayloadHash, StringComparison.Ordinal))
            throw new InvalidDataException("Die eingebettete Fernwartungskomponente ist beschädigt.");
    }
}

internal sealed class SupportForm : Form
{
    internal static readonly Color Ink = ColorTranslator.FromHtml("#2a2b2b");
    internal static readonly Color Blue = ColorTranslator.FromHtml("#94d0e1");
    internal static readonly Color Green = ColorTranslator.FromHtml("#94cd86");
    /// <summary>
    /// Polls every 500 ms so the form notices when the RustDesk session ends on its own.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 500 };
    private readonly Label status;
    private readonly Button start;
    private readonly Button end;
    private readonly SetupConfig config;
    /// <summary>
    /// This is null whenever no support session is active. StartSupport and StopSupport are the
    /// only members that assign it.
    /// </summary>
    private PortableSession? session;
    /// <summary>
    /// This is true only while PortableSession.Start is in progress. It blocks a second start and
    /// cancels closing the window.
    /// </summary>
    private bool starting;

    internal SupportForm(SetupConfig config)
    {
        this.config = config;
        Text = "NorraRo Soforthilfe";
        BackColor = Ink; ForeColor = Color.White; Font = new Font("Segoe UI", 11);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(610, 650); MinimumSize = new Size(580, 650);
        StartPosition = FormStartPosition.CenterScreen;
        using (var icon = Program.Resource("brand.ico")) Icon = new Icon(icon);

        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = 1, RowCount = 8, Padding = new Padding(30) };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var logo = new PictureBox { Height = 66, Dock = DockStyle.Top, SizeMode = PictureBoxSizeMode.Zoom, Margin = new Padding(0,0,0,18) };
        using (var stream = Program.Resource("brand.png"))
        using (var image = Image.FromStream(stream)) logo.Image = new Bitmap(image);
        panel.Controls.Add(logo);
        panel.Controls.Add(Label("Wir helfen Ihnen weiter.", 25, Color.White, "Heading"));
        panel.Controls.Add(Label("Persönlicher Fernsupport von NorraRo", 12, Blue, "Subtitle"));
        var description = Label("Öffnen Sie die Soforthilfe nur nach Absprache mit Ihrem Techniker. Klicken Sie auf „Support starten“. Nennen Sie Ihrem Techniker die ID und das Sitzungspasswort im anschließend geöffneten RustDesk-Fenster. Mit „Support beenden“ schließen Sie diese Unterstützung.", 11, Color.Gainsboro, "Description");
        description.Margin = new Padding(0,18,0,20); panel.Controls.Add(description);
        status = Label("Eigenständige Soforthilfe · ID und Sitzungspasswort stehen im RustDesk-Fenster.\nDieser Start benötigt keinen Portal-Login.", 12, Blue, "Status");
        status.Padding = new Padding(16); status.BackColor = Color.FromArgb(51,56,57); status.Margin = new Padding(0,0,0,20); panel.Controls.Add(status);
        start = Button("Support starten", Green);
        start.Name = "StartSupport";
        start.Enabled = true;
        // Exceptions from starting are caught inside StartSupport, so nothing escapes this async
        // handler.
        start.Click += async (_,_) => await StartSupport();
        panel.Controls.Add(start);
        end = Button("Schließen", Blue);
        end.Name = "EndSupport";
        end.Click += (_,_) =>
        {
            StopSupport();
            Close();
        };
        panel.Controls.Add(end);
        var footer = Label("NorraRo · rustdesk.norraro.example\nPortable Soforthilfe 0.2.0 · Keine Installation erforderlich", 9, Color.Silver, "Footer");
        footer.Margin = new Padding(0,18,0,0); panel.Controls.Add(footer);
        Controls.Add(panel);
        timer.Tick += (_,_) =>
        {
            // When the session stops running outside this form, the tick resets the buttons and
            // disposes the session.
            if (session is not null && !session.IsRunning)
            {
                StopSupport();
                status.Text = "Die Unterstützung wurde beendet.";
            }
        };
        FormClosing += (_, e) =>
        {
            // Cancelling the close while starting keeps the form alive until the background start
            // has assigned session, so StopSupport can dispose it.
            if (starting) { e.Cancel = true; return; }
            StopSupport();
        };
        FormClosed += (_,_) => { timer.Dispose(); logo.Image?.Dispose(); };
    }

    /// <summary>
    /// A height of 0 in MaximumSize leaves the height unlimited, so long text wraps at 540 pixels.
    /// UseMnemonic is off so an ampersand is shown as-is.
    /// </summary>
    private static Label Label(string text, float size, Color color, string name) => new()
    {
        Name = name, Text = text, AutoSize = true, Dock = DockStyle.Top,
        MaximumSize = new Size(540, 0), ForeColor = color, Font = new Font("Segoe UI", size),
        Margin = new Padding(0,0,0,8), UseMnemonic = false
    };
    /// <summary>
    /// UseVisualStyleBackColor is false so that the flat BackColor is actually painted.
    /// </summary>
    private static Button Button(string text, Color color) => new()
    {
        Text = text, BackColor = color, ForeColor = Ink, FlatStyle = FlatStyle.Flat,
        Dock = DockStyle.Top, AutoSize = true, MinimumSize = new Size(0, 46),
        Padding = new Padding(12,8,12,8), Margin = new Padding(0,0,0,10), Font = new Font("Segoe UI", 12, FontStyle.Bold),
        UseVisualStyleBackColor = false
    };

    private async Task StartSupport()
    {
        // Ignores clicks while a start is pending or a session already exists.
        if (starting || session is not null) return;
        starting = true;
        start.Enabled = false; end.Enabled = false; status.Text = "Die Soforthilfe wird vorbereitet …";
        try
        {
            // Task.Run keeps the UI responsive. The await resumes on the UI thread, so the control
            // updates below run there.
            session = await Task.Run(() => PortableSession.Start(config));
            status.Text = "RustDesk ist geöffnet. Nennen Sie Ihrem NorraRo-Techniker die angezeigte ID und das Sitzungspasswort.\nFreigabe und Passwort bedienen Sie direkt im RustDesk-Fenster.";
            end.Text = "Support beenden";
            timer.Start();
        }
        catch (Exception ex) { status.Text = ex.Message; start.Enabled = true; }
        finally { starting = false; end.Enabled = true; }
    }
    private void StopSupport()
    {
        // Repeated calls do no harm: once session is null, the dispose is skipped and the controls
        // are simply reset to the idle state.
        timer.Stop(); session?.Dispose(); session = null; start.Enabled = true; end.Text = "Schließen";
    }
}
