using System.Diagnostics;
using System.Text.Json;
using NorraRo.Soforthilfe;

namespace NorraRo.RustDesk.Setup;

/// <summary>
/// Owns one RustDesk process and its temp folder; Dispose ends the process before deleting the
/// folder.
/// </summary>
internal sealed class PortableSession : IDisposable
{
    internal readonly Process Process;
    internal readonly string Folder;

    private PortableSession(Process process, string folder) { Process = process; Folder = folder; }

    internal bool IsRunning => !Process.HasExited;

    internal static PortableSession Start(SetupConfig config)
    {
        // A short folder name leaves room for a long file name below: Windows starts no program past 260 characters.
        var folder = Path.Combine(Path.GetTempPath(), "NorraRo-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(folder);
        // RustDesk reads its custom server from its own file name; a key that a file name can't hold (base64 with '/')
        // goes in as a config string, the reversed URL-safe base64 of the servers and key as JSON.
        var name = config.PublicKey.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
            ? $"rustdesk-host={config.IdServer},relay={config.RelayServer},key={config.PublicKey},"
            : "rustdesk-licensed-" + new string(Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new { host = config.IdServer, relay = config.RelayServer, key = config.PublicKey }))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_').Reverse().ToArray());
        // With a plain key this gives, for example, "rustdesk-host=a,relay=b,key=K,.exe".
        var path = Path.Combine(folder, name + ".exe");
        using (var resource = Program.Resource("rustdesk.exe"))
        using (var file = File.Create(path)) resource.CopyTo(file);
        // With UseShellExecute false, Process.Start returns the new process rather than null.
        return new PortableSession(Process.Start(new ProcessStartInfo(path) { WorkingDirectory = folder, UseShellExecute = false })!, folder);
    }

    public void Dispose()
    {
        // Waiting for the exit frees the exe, which a running process keeps locked, so the folder
        // can be deleted.
        if (!Process.HasExited) { Process.Kill(); Process.WaitForExit(); }
        Process.Dispose();
        Directory.Delete(Folder, true);
    }
}
