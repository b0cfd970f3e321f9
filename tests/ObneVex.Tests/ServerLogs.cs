using System.Text;
using System.Text.RegularExpressions;

namespace ObneVex.Tests;

/// <summary>What the servers that stubs/start.sh runs have printed: the mails the SMTP server took, the SMS the gateway took.</summary>
public static class ServerLogs
{
    private static readonly string Logs = FindLogs();

    private static string FindLogs()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "stubs", "start.sh"))) dir = dir.Parent;
        return Path.Combine(dir?.FullName ?? ".", "stubs", "logs");
    }

    /// <summary>
    /// The headers of each whole mail whose text holds the marker (folded header lines joined), and under "Body" its text
    /// with the transfer encoding undone; waiting a little for it to arrive.
    /// </summary>
    public static List<Dictionary<string, string>> Mails(string marker, int atLeast = 1)
    {
        return Wait(() => Read("smtp.log").Split("---------- MESSAGE FOLLOWS ----------")
            .Where(m => m.Contains(marker) && m.Contains(EndOfMessage))
            .Select(Parse)
            .ToList(), atLeast);
    }

    private const string EndOfMessage = "------------ END MESSAGE ------------";

    private static Dictionary<string, string> Parse(string message)
    {
        var parts = message.Split(EndOfMessage)[0].Split("\n\n", 2);
        var mail = parts[0].Replace("\n ", " ").Split('\n')
            .Select(l => l.Split(": ", 2)).Where(kv => kv.Length == 2)
            .GroupBy(kv => kv[0].Trim()).ToDictionary(g => g.Key, g => g.First()[1].Trim());
        var body = parts.Length == 2 ? parts[1].Trim() : "";
        mail["Body"] = mail.GetValueOrDefault("Content-Transfer-Encoding") switch
        {
            "base64" => Encoding.UTF8.GetString(Convert.FromBase64String(body)),
            "quoted-printable" => Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(Regex.Replace(body.Replace("=\n", ""),
                "=([0-9A-F]{2})", m => ((char)Convert.ToByte(m.Groups[1].Value, 16)).ToString()))),
            _ => body
        };
        return mail;
    }

    /// <summary>The lines of the SMS that went to this mobile number.</summary>
    public static List<string> Sms(string mobileNumber, int atLeast = 1)
    {
        return Wait(() => Read("gateways.log").Split('\n').Where(l => l.StartsWith($"SMS to {mobileNumber}:")).ToList(), atLeast);
    }

    public static string[] Addresses(this Dictionary<string, string> mail, string header)
    {
        return mail.TryGetValue(header, out var value) ? value.Split(',').Select(a => a.Trim()).ToArray() : Array.Empty<string>();
    }

    private static string Read(string file)
    {
        var path = Path.Combine(Logs, file);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd();
    }

    private static List<T> Wait<T>(Func<List<T>> read, int atLeast)
    {
        var found = read();
        for (var i = 0; i < 50 && found.Count < atLeast; i++)
        {
            Thread.Sleep(100);
            found = read();
        }
        return found;
    }
}
