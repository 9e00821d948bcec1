// Stand-in for the product's DDD packer plugin/package_wrapper.exe (it comes with the product's installation and no
// registry serves it). From "--type 3 --config <json> --file_path <ova> --dest_path <dir>" it writes
// <dir>/<ova file name>.tar holding the OVA and the JSON, and <dir>/<ova file name>.sha256 with the tar's SHA-256,
// which is what Plugin.WrapperDDDImage and ProcessingOVA expect of it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

static class Program
{
    static int Main(string[] args)
    {
        Func<string, string> opt = name =>
        {
            int i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        };
        string config = opt("--config"), ova = opt("--file_path"), dest = opt("--dest_path");
        if (opt("--type") != "3" || config == null || ova == null || dest == null)
        {
            Console.Error.WriteLine("usage: package_wrapper --type 3 --config <json> --file_path <ova> --dest_path <dir>");
            return 1;
        }
        foreach (string file in new[] { config, ova })
        {
            if (!File.Exists(file))
            {
                Console.Error.WriteLine("error: file not found: " + file);
                return 1;
            }
        }
        Directory.CreateDirectory(dest);
        string tar = Path.Combine(dest, Path.GetFileName(ova) + ".tar");
        Tar.Write(tar, new[]
        {
            new KeyValuePair<string, string>(Path.GetFileName(ova), ova),
            new KeyValuePair<string, string>(Path.GetFileName(config), config)
        });
        using (var s = File.OpenRead(tar))
        using (var sha = SHA256.Create())
            File.WriteAllText(Path.Combine(dest, Path.GetFileName(ova) + ".sha256"), BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLower());
        Console.WriteLine("Packaged {0}", tar);
        return 0;
    }
}
