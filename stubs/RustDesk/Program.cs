// Stand-in for the RustDesk 1.5.0 client, which is not rebuilt here. Like RustDesk, it reads host=, relay=
// and key= from its own file name; its window shows a random ID and one-time session password and what it read.
using System.Reflection;

namespace RustDesk;

internal static class Program
{
    [STAThread]
    static void Main()
    {
        var values = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly()!.Location).Split(',')
            .Select(part => part.Split(['='], 2)).Where(pair => pair.Length == 2)
            .ToDictionary(pair => pair[0].Substring(pair[0].LastIndexOf('-') + 1), pair => pair[1]);
        string Value(string name) => values.TryGetValue(name, out var value) ? value : "";
        var random = new Random();
        var password = new string(Enumerable.Range(0, 8).Select(_ => "abcdefghijkmnpqrstuvwxyz23456789"[random.Next(32)]).ToArray());
        Application.Run(new Form
        {
            Text = "RustDesk", ClientSize = new Size(520, 170),
            Controls =
            {
                new Label
                {
                    Dock = DockStyle.Fill, Padding = new Padding(16), Font = new Font(FontFamily.GenericSansSerif, 11),
                    Text = $"ID: {random.Next(100000000, 1000000000)}\nEinmal-Passwort: {password}\n\nID-Server: {Value("host")}\nRelay-Server: {Value("relay")}\nKey: {Value("key")}"
                }
            }
        });
    }
}
