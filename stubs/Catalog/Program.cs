// Stand-in for a vendor update package (and, with --plugin, a vendor plug-in); see Catalog.csproj.
using System;
using System.IO;
using System.Linq;

static class Program
{
    static int Main(string[] args)
    {
        var exe = typeof(Program).Assembly.Location;
        var log = Path.Combine(Path.GetDirectoryName(exe), "installed.log");
        var me = Path.GetFileName(exe);
        if (args.Length > 3 && args[0] == "--plugin")
        {
            File.AppendAllText(log, me + " " + string.Join(" ", args) + Environment.NewLine);
            Console.WriteLine(args[1] + "|" + args[3] + "|" + args[2] + "|" + log);
            return 0;
        }
        if (args.Contains("--slow")) System.Threading.Thread.Sleep(15000);
        int code = 0;
        foreach (var argument in args) if (int.TryParse(argument, out code)) break;
        var line = me + " " + string.Join(" ", args) + " => " + code + Environment.NewLine;
        File.AppendAllText(log, line);
        var logArgument = args.FirstOrDefault(argument => argument.StartsWith("/l=", StringComparison.OrdinalIgnoreCase));
        if (logArgument != null) File.AppendAllText(logArgument.Substring(3).Trim('"'), line);
        return code;
    }
}
