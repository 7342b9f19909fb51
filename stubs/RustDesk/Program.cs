// Stand-in for the RustDesk 1.5.0 client, which is not rebuilt here. Like RustDesk, it reads host=, relay=
// and key= from its own file name, or the config string after "-licensed-" there (reversed URL-safe base64 of
// JSON); its window shows a random ID and one-time session password and what it read.
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

namespace RustDesk;

internal static class Program
{
    [STAThread]
    static void Main()
    {
        var name = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly()!.Location);
        var licensed = name.IndexOf("-licensed-", StringComparison.Ordinal);
        Dictionary<string, string> Config(string text) => new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(
            Encoding.UTF8.GetString(Convert.FromBase64String(text.PadRight((text.Length + 3) / 4 * 4, '='))));
        var values = licensed >= 0
            ? Config(new string(name.Substring(licensed + 10).Reverse().ToArray()).Replace('-', '+').Replace('_', '/'))
            : name.Split(',').Select(part => part.Split(['='], 2)).Where(pair => pair.Length == 2)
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
