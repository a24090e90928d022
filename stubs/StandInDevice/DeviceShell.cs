// Part of the stand-in Android device (see StandInDevice.cs): its shell commands, its package
// list and its files, all kept in one folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace StandIn
{
    public sealed class DeviceShell
    {
        private readonly string root;
        private readonly string packagesFile;
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>();
        private readonly object gate = new object();

        /// <summary>
        /// The device's files live in folder; its packages in folder/packages.txt, seeded from the
        /// stand-in's own packages.txt; its properties come from device.properties.
        /// </summary>
        public DeviceShell(string folder)
        {
            this.root = Path.GetFullPath(folder);
            Directory.CreateDirectory(Path.Combine(this.root, "data", "local", "tmp"));
            Directory.CreateDirectory(Path.Combine(this.root, "sdcard"));
            this.packagesFile = Path.Combine(this.root, "packages.txt");
            if (!File.Exists(this.packagesFile))
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, "packages.txt"), this.packagesFile);
            }
            foreach (string line in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "device.properties")))
            {
                int equals = line.IndexOf('=');
                if (equals > 0)
                {
                    this.properties[line.Substring(0, equals)] = line.Substring(equals + 1);
                }
            }
        }

        /// <summary>
        /// The CNXN banner; it names no features, so adb uses the raw shell and sync v1.
        /// </summary>
        public string Banner()
        {
            return "device::" + string.Concat(new[] { "ro.product.name", "ro.product.model", "ro.product.device" }
                .Select(name => name + "=" + this.Property(name) + ";"));
        }

        /// <summary>
        /// Maps a device path into the device folder; null for one that would leave it.
        /// </summary>
        public string MapPath(string devicePath)
        {
            string full = Path.GetFullPath(Path.Combine(this.root, devicePath.TrimStart('/')));
            return full == this.root || full.StartsWith(this.root + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? full : null;
        }

        /// <summary>
        /// Runs one shell command line and returns what it prints.
        /// </summary>
        public string Run(string commandLine)
        {
            List<string> words = SplitWords(commandLine);
            if (words.Count == 0)
            {
                return string.Empty;
            }
            lock (this.gate)
            {
                switch (words[0])
                {
                    case "getprop":
                        return this.GetProp(words);
                    case "pm":
                        return this.PackageManager(words);
                    case "dumpsys":
                        return words.Count == 3 && words[1] == "package" ? this.DumpPackage(words[2]) : string.Empty;
                    case "rm":
                        string path = this.MapPath(words.Last());
                        if (path != null && File.Exists(path))
                        {
                            File.Delete(path);
                            return string.Empty;
                        }
                        return words.Contains("-f") ? string.Empty : "rm: " + words.Last() + ": No such file or directory\n";
                    default:
                        return "/system/bin/sh: " + words[0] + ": not found\n";
                }
            }
        }

        /// <summary>
        /// Answers one fastboot request.
        /// </summary>
        public string Fastboot(string request)
        {
            if (request == "reboot")
            {
                return "OKAY";
            }
            if (request.StartsWith("getvar:", StringComparison.Ordinal))
            {
                switch (request.Substring(7))
                {
                    case "product":
                        return "OKAY" + this.Property("ro.product.name");
                    case "serialno":
                        return "OKAY" + this.Property("ro.serialno");
                    default:
                        return "FAILGetVar Variable Not found";
                }
            }
            // Only reboot and getvar of product and serialno are answered here; every other
            // fastboot command fails, unlike a real bootloader.
            return "FAILunknown command";
        }

        private string Property(string name)
        {
            return this.properties.TryGetValue(name, out string value) ? value : string.Empty;
        }

        private string GetProp(List<string> words)
        {
            if (words.Count > 1)
            {
                string value = this.Property(words[1]);
                return value.Length == 0 ? string.Empty : value + "\n";
            }
            return string.Concat(this.properties.Select(p => "[" + p.Key + "]: [" + p.Value + "]\n"));
        }

        private string PackageManager(List<string> words)
        {
            List<string[]> packages = File.ReadAllLines(this.packagesFile)
                .Select(line => line.Split(' ')).Where(parts => parts.Length == 3).ToList();
            string verb = words.Count > 1 ? words[1] : string.Empty;
            List<string> options = words.Skip(2).Where(w => w.StartsWith("-", StringComparison.Ordinal)).ToList();
            List<string> arguments = words.Skip(2).Where(w => !w.StartsWith("-", StringComparison.Ordinal)).ToList();
            if (verb == "list" && arguments.FirstOrDefault() == "packages")
            {
                string filter = arguments.Count > 1 ? arguments[1] : string.Empty;
                return string.Concat(packages.Where(p => p[0].Contains(filter)).Select(p => "package:" + p[0] + "\n"));
            }
            if (verb == "install" && arguments.Count == 1)
            {
                string path = this.MapPath(arguments[0]);
                if (path == null || !File.Exists(path))
                {
                    return "Failure [INSTALL_FAILED_INVALID_URI]\n";
                }
                string name = Path.GetFileName(path);
                // The package is named after the file, minus .apk, unlike pm, which reads the
                // package name from the APK itself. The -r switch is the only option heeded here,
                // and a new package always gets version 1.0, code 1.
                name = name.EndsWith(".apk", StringComparison.Ordinal) ? name.Substring(0, name.Length - 4) : name;
                if (packages.Any(p => p[0] == name))
                {
                    return options.Contains("-r") ? "Success\n" : "Failure [INSTALL_FAILED_ALREADY_EXISTS]\n";
                }
                File.AppendAllLines(this.packagesFile, new[] { name + " 1.0 1" });
                return "Success\n";
            }
            if (verb == "uninstall" && arguments.Count == 1)
            {
                if (!packages.Any(p => p[0] == arguments[0]))
                {
                    return "Failure [DELETE_FAILED_INTERNAL_ERROR]\n";
                }
                File.WriteAllLines(this.packagesFile, packages.Where(p => p[0] != arguments[0]).Select(p => string.Join(" ", p)));
                return "Success\n";
            }
            return "Error: unknown command '" + verb + "'\n";
        }

        private string DumpPackage(string name)
        {
            string[] package = File.ReadAllLines(this.packagesFile).Select(line => line.Split(' '))
                .FirstOrDefault(parts => parts.Length == 3 && parts[0] == name);
            if (package == null)
            {
                return string.Empty;
            }
            // The stub fixes minSdk and targetSdk and prints only these fields, unlike dumpsys,
            // which reports each package's own values and much more.
            return "Packages:\n  Package [" + name + "]:\n    versionCode=" + package[2] + " minSdk=21 targetSdk=30\n    versionName=" + package[1] + "\n";
        }

        /// <summary>
        /// Splits a command line as adb sends it: plain words, single-quoted words, and a
        /// trailing `&lt;/dev/null`, which is dropped.
        /// </summary>
        private static List<string> SplitWords(string line)
        {
            List<string> words = new List<string>();
            StringBuilder word = null;
            bool quoted = false;
            foreach (char c in line)
            {
                if (c == '\'')
                {
                    quoted = !quoted;
                    word = word ?? new StringBuilder();
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (word != null)
                    {
                        words.Add(word.ToString());
                    }
                    word = null;
                }
                else
                {
                    word = (word ?? new StringBuilder()).Append(c);
                }
            }
            if (word != null)
            {
                words.Add(word.ToString());
            }
            words.Remove("</dev/null");
            return words;
        }
    }

    /// <summary>
    /// One `sync:` stream: STAT, SEND, RECV and QUIT requests over the device folder.
    /// </summary>
    internal sealed class SyncSession
    {
        private readonly DeviceShell shell;
        private readonly List<byte> buffer = new List<byte>();
        private FileStream receiving;
        private bool receiveFailed;

        public SyncSession(DeviceShell shell)
        {
            this.shell = shell;
        }

        /// <summary>
        /// Takes what the server wrote and returns the replies to the requests now complete.
        /// </summary>
        public byte[] Feed(byte[] data, out bool quit)
        {
            quit = false;
            this.buffer.AddRange(data);
            MemoryStream reply = new MemoryStream();
            while (this.buffer.Count >= 8)
            {
                string id = Encoding.ASCII.GetString(this.buffer.GetRange(0, 4).ToArray());
                int length = BitConverter.ToInt32(this.buffer.GetRange(4, 4).ToArray(), 0);
                // DONE carries a time where the others carry a length.
                int size = id == "DONE" ? 8 : 8 + length;
                if (this.buffer.Count < size)
                {
                    break;
                }
                byte[] payload = this.buffer.GetRange(8, size - 8).ToArray();
                this.buffer.RemoveRange(0, size);
                string path = Encoding.UTF8.GetString(payload);
                switch (id)
                {
                    case "STAT":
                        this.Stat(reply, path);
                        break;
                    case "SEND":
                        this.BeginReceive(path);
                        break;
                    case "DATA":
                        this.receiving?.Write(payload, 0, payload.Length);
                        break;
                    case "DONE":
                        // The modification time that DONE carries is ignored here, unlike adbd,
                        // which sets it on the received file.
                        this.EndReceive(reply);
                        break;
                    case "RECV":
                        this.SendFile(reply, path);
                        break;
                    case "QUIT":
                        quit = true;
                        break;
                }
            }
            return reply.ToArray();
        }

        private void Stat(MemoryStream reply, string devicePath)
        {
            string path = this.shell.MapPath(devicePath);
            uint mode = 0, size = 0, time = 0;
            if (path != null && Directory.Exists(path))
            {
                mode = 0x41ED; // 040755
                time = (uint)new DateTimeOffset(Directory.GetLastWriteTimeUtc(path)).ToUnixTimeSeconds();
            }
            else if (path != null && File.Exists(path))
            {
                mode = 0x81A4; // 0100644
                size = (uint)new FileInfo(path).Length;
                time = (uint)new DateTimeOffset(File.GetLastWriteTimeUtc(path)).ToUnixTimeSeconds();
            }
            Write(reply, "STAT", mode);
            Write(reply, null, size);
            Write(reply, null, time);
        }

        private void BeginReceive(string pathAndMode)
        {
            int comma = pathAndMode.LastIndexOf(',');
            // The mode after the comma is dropped, so the file gets the host's default
            // permissions, unlike adbd, which applies the sent mode.
            string path = this.shell.MapPath(comma < 0 ? pathAndMode : pathAndMode.Substring(0, comma));
            this.receiveFailed = path == null;
            if (path != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                this.receiving = File.Create(path);
            }
        }

        private void EndReceive(MemoryStream reply)
        {
            this.receiving?.Dispose();
            this.receiving = null;
            if (this.receiveFailed)
            {
                Fail(reply, "permission denied");
            }
            else
            {
                Write(reply, "OKAY", 0);
            }
        }

        private void SendFile(MemoryStream reply, string devicePath)
        {
            string path = this.shell.MapPath(devicePath);
            if (path == null || !File.Exists(path))
            {
                Fail(reply, "No such file or directory");
                return;
            }
            byte[] content = File.ReadAllBytes(path);
            for (int offset = 0; offset < content.Length; offset += 64 * 1024)
            {
                int count = Math.Min(64 * 1024, content.Length - offset);
                Write(reply, "DATA", (uint)count);
                reply.Write(content, offset, count);
            }
            Write(reply, "DONE", 0);
        }

        private static void Fail(MemoryStream reply, string message)
        {
            byte[] text = Encoding.UTF8.GetBytes(message);
            Write(reply, "FAIL", (uint)text.Length);
            reply.Write(text, 0, text.Length);
        }

        private static void Write(MemoryStream reply, string id, uint value)
        {
            if (id != null)
            {
                reply.Write(Encoding.ASCII.GetBytes(id), 0, 4);
            }
            reply.Write(BitConverter.GetBytes(value), 0, 4);
        }
    }
}
