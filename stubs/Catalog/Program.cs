// Stand-in for a vendor update package (and, with --plugin, a vendor plug-in); see Catalog.csproj.
using System;
using System.IO;
using System.Linq;

static class Program
{
    static int Main(string[] a)
    {
        var exe = typeof(Program).Assembly.Location;
        var log = Path.Combine(Path.GetDirectoryName(exe), "installed.log");
        var me = Path.GetFileName(exe);
        if (a.Length > 3 && a[0] == "--plugin")
        {
            File.AppendAllText(log, me + " " + string.Join(" ", a) + Environment.NewLine);
            Console.WriteLine(a[1] + "|" + a[3] + "|" + a[2] + "|" + log);
            return 0;
        }
        if (a.Contains("--slow")) System.Threading.Thread.Sleep(15000);
        int code = 0;
        foreach (var s in a) if (int.TryParse(s, out code)) break;
        var line = me + " " + string.Join(" ", a) + " => " + code + Environment.NewLine;
        File.AppendAllText(log, line);
        var l = a.FirstOrDefault(s => s.StartsWith("/l=", StringComparison.OrdinalIgnoreCase));
        if (l != null) File.AppendAllText(l.Substring(3).Trim('"'), line);
        return code;
    }
}
