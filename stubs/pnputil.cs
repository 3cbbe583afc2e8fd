// Stand-in for Windows' pnputil.exe, placed in %SystemRoot%\System32 by `Windows.exe init`.
// `/add-driver INF` stages the INF's folder in the Driver Store and publishes the INF as
// INF/oemN.inf, with oemN.pnf beside it holding the staged INF's full path; `/delete-driver
// oemN.inf` removes the publication and the staged folder. The registry is left alone.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

static class PnPUtil {
    static readonly string Root = Environment.GetEnvironmentVariable("SystemRoot");
    static readonly string Published = Path.Combine(Root, "INF"), Repository = Path.Combine(Root, "System32", "DriverStore", "FileRepository");
    static int Main(string[] args) {
        if (args.Length == 2 && args[0] == "/add-driver") return Add(Path.GetFullPath(args[1]));
        if (args.Length == 2 && args[0] == "/delete-driver") return Delete(args[1]);
        Console.Error.WriteLine("usage: pnputil /add-driver INF | /delete-driver oemN.inf");
        return 1;
    }
    static int Add(string inf) {
        // No signature check is made here, while pnputil refuses a driver package that is not
        // properly signed.
        if (!File.Exists(inf)) { Console.Error.WriteLine("Cannot find " + inf); return 1; }
        string hash;
        using (var sha = SHA256.Create()) using (var stream = File.OpenRead(inf)) hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        string staged = Path.Combine(Repository, Path.GetFileName(inf).ToLowerInvariant() + "_" + hash.Substring(0, 16));
        Directory.CreateDirectory(staged);
        // Every file in the INF's folder is copied, where pnputil stages only the files the INF
        // lists.
        foreach (string file in Directory.GetFiles(Path.GetDirectoryName(inf))) File.Copy(file, Path.Combine(staged, Path.GetFileName(file)), true);
        string location = Path.Combine(staged, Path.GetFileName(inf));
        string name = Directory.GetFiles(Published, "oem*.pnf").Where(record => File.ReadAllText(record) == location)
            .Select(record => Path.GetFileNameWithoutExtension(record)).FirstOrDefault();
        for (int number = 0; name == null; number++)
            if (!File.Exists(Path.Combine(Published, "oem" + number + ".inf"))) name = "oem" + number;
        File.Copy(inf, Path.Combine(Published, name + ".inf"), true);
        // The .pnf holds the staged INF's path as text, whereas Windows writes a precompiled
        // binary form of the INF under that name.
        File.WriteAllText(Path.Combine(Published, name + ".pnf"), location);
        Console.WriteLine("Driver package added successfully.");
        Console.WriteLine("Published Name: " + name + ".inf");
        return 0;
    }
    static int Delete(string name) {
        string published = Path.Combine(Published, Path.GetFileNameWithoutExtension(name)), record = published + ".pnf";
        if (!File.Exists(record)) { Console.Error.WriteLine("Driver package " + name + " is not in the driver store."); return 1; }
        string staged = Path.GetDirectoryName(File.ReadAllText(record));
        if (Directory.Exists(staged)) Directory.Delete(staged, true);
        File.Delete(published + ".inf");
        File.Delete(record);
        Console.WriteLine("Driver package deleted successfully.");
        return 0;
    }
}
