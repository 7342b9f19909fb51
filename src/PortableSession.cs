using System.Diagnostics;
using NorraRo.Soforthilfe;

namespace NorraRo.RustDesk.Setup;

internal sealed class PortableSession : IDisposable
{
    internal readonly Process Process;
    internal readonly string Folder;

    private PortableSession(Process process, string folder) { Process = process; Folder = folder; }

    internal bool IsRunning => !Process.HasExited;

    internal static PortableSession Start(SetupConfig config)
    {
        var folder = Path.Combine(Path.GetTempPath(), "NorraRo-Soforthilfe-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // RustDesk reads its custom server from its own file name.
        var path = Path.Combine(folder, $"rustdesk-host={config.IdServer},relay={config.RelayServer},key={config.PublicKey},.exe");
        using (var resource = Program.Resource("rustdesk.exe"))
        using (var file = File.Create(path)) resource.CopyTo(file);
        return new PortableSession(Process.Start(new ProcessStartInfo(path) { WorkingDirectory = folder, UseShellExecute = false })!, folder);
    }

    public void Dispose()
    {
        if (!Process.HasExited) { Process.Kill(); Process.WaitForExit(); }
        Process.Dispose();
        Directory.Delete(Folder, true);
    }
}
