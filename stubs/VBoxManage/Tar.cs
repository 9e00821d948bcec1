// Part of the stand-ins for VirtualBox's VBoxManage.exe and the product's package_wrapper.exe: a POSIX ustar
// archive (the .ova container, and the DDD package) with just enough to write files and read them back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

static class Tar
{
    public class Entry
    {
        public string Name;
        public long Offset, Size;
    }

    // Each pair is the entry name and the file whose bytes it holds, written in the given order.
    public static void Write(string tarFile, IEnumerable<KeyValuePair<string, string>> files)
    {
        using (var o = File.Create(tarFile))
        {
            foreach (var f in files)
            {
                long size = new FileInfo(f.Value).Length;
                var h = new byte[512];
                Put(h, 0, f.Key, 100);
                Put(h, 100, "0000644", 8);
                Put(h, 108, "0000000", 8);
                Put(h, 116, "0000000", 8);
                Put(h, 124, Convert.ToString(size, 8).PadLeft(11, '0'), 12);
                Put(h, 136, Convert.ToString(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 8).PadLeft(11, '0'), 12);
                h[156] = (byte)'0';
                Put(h, 257, "ustar", 6);
                Put(h, 263, "00", 2);
                // The checksum is taken with its own field as spaces, then written as six octal digits, NUL, space.
                for (int i = 148; i < 156; i++)
                    h[i] = (byte)' ';
                Put(h, 148, Convert.ToString(h.Sum(b => (int)b), 8).PadLeft(6, '0') + "\0", 7);
                o.Write(h, 0, 512);
                using (var s = File.OpenRead(f.Value))
                    s.CopyTo(o);
                o.Write(new byte[512], 0, (int)((512 - size % 512) % 512));
            }
            o.Write(new byte[1024], 0, 1024);
        }
    }

    // The regular files of the archive; other entry types are skipped.
    public static List<Entry> List(string tarFile)
    {
        var list = new List<Entry>();
        using (var s = File.OpenRead(tarFile))
        {
            var h = new byte[512];
            while (s.Read(h, 0, 512) == 512 && h[0] != 0)
            {
                long size = Convert.ToInt64(Text(h, 124, 12).Trim(' ', '\0').PadLeft(1, '0'), 8);
                string prefix = Text(h, 345, 155);
                if (h[156] == '0' || h[156] == 0)
                    list.Add(new Entry { Name = (prefix == "" ? "" : prefix + "/") + Text(h, 0, 100), Offset = s.Position, Size = size });
                s.Seek((size + 511) / 512 * 512, SeekOrigin.Current);
            }
        }
        return list;
    }

    public static void Extract(string tarFile, Entry e, Stream to)
    {
        using (var s = File.OpenRead(tarFile))
        {
            s.Seek(e.Offset, SeekOrigin.Begin);
            var buf = new byte[81920];
            for (long left = e.Size; left > 0; )
            {
                int n = s.Read(buf, 0, (int)Math.Min(buf.Length, left));
                if (n <= 0)
                    throw new EndOfStreamException(e.Name);
                to.Write(buf, 0, n);
                left -= n;
            }
        }
    }

    static void Put(byte[] h, int at, string s, int len)
    {
        var b = Encoding.UTF8.GetBytes(s);
        Array.Copy(b, 0, h, at, Math.Min(b.Length, len));
    }

    static string Text(byte[] h, int at, int len)
    {
        int end = Array.IndexOf(h, (byte)0, at, len);
        return Encoding.UTF8.GetString(h, at, (end < 0 ? at + len : end) - at);
    }
}
