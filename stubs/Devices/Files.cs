// The file and firmware commands of the device stand-in (see DeviceStandIn.cs): each node keeps
// its files for real in a folder of its own under FilesRoot, named by its MAC, and answers from
// it. Errors are the device codes of MiraRiaResultCode: 60 no such file, 63 a path outside the
// node's folder, 64 a bad range or file operation, 65 past the node's storage size, 42 and 43 a
// missing or bad body.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Stubs.Devices
{
    public partial class DeviceStandIn
    {
        /// <summary>Where the nodes keep their files; a temporary folder, removed at the end, unless set.</summary>
        public string FilesRoot = Path.Combine(Path.GetTempPath(), "device-stand-in-" + Guid.NewGuid().ToString("N"));
        private bool temporaryFiles = true;
        /// <summary>The storage size of each node's folder.</summary>
        public long StorageBytes = 64L << 20;
        const int BlockSize = 4096;

        public void KeepFilesIn(string folder)
        {
            FilesRoot = Path.GetFullPath(folder);
            temporaryFiles = false;
        }

        class DeviceError : Exception
        {
            public DeviceError(string code, string message) : base(code + "\r\n" + message + "\r\n") { }
        }

        public string NodeFolder(Node node)
        {
            var folder = Path.Combine(FilesRoot, node.MacWithoutSeparator);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>The local path of a path on the node, which must stay inside the node's folder.</summary>
        string Local(Node node, string remote)
        {
            if (string.IsNullOrEmpty(remote)) throw new DeviceError("42", "no path");
            var folder = NodeFolder(node);
            var path = Path.GetFullPath(Path.Combine(folder, remote.TrimStart('/')));
            if (path != folder && !path.StartsWith(folder + Path.DirectorySeparatorChar)) throw new DeviceError("63", "outside the storage: " + remote);
            return path;
        }

        string Existing(Node node, string remote)
        {
            var path = Local(node, remote);
            if (!File.Exists(path) && !Directory.Exists(path)) throw new DeviceError("60", "no such file: " + remote);
            return path;
        }

        long Used(Node node)
        {
            return Directory.EnumerateFiles(NodeFolder(node), "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
        }

        static string Sha1(string path)
        {
            using (var sha1 = SHA1.Create())
            using (var file = File.OpenRead(path))
                return string.Concat(sha1.ComputeHash(file).Select(b => b.ToString("X2")));
        }

        static string[] Lines(byte[] body)
        {
            return Encoding.UTF8.GetString(body).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>R=start-end: the bytes from start up to, not including, end.</summary>
        static bool Range(IList<KeyValuePair<string, string>> args, out long start, out long end)
        {
            start = end = 0;
            var range = Arg(args, "R");
            if (range == null) return false;
            var parts = range.Split('-');
            if (parts.Length != 2 || !long.TryParse(parts[0], out start) || !long.TryParse(parts[1], out end) || start < 0 || end <= start)
                throw new DeviceError("64", "bad range " + range);
            return true;
        }

        /// <summary>A file or firmware command, or null for a command that is none of them.</summary>
        byte[] FileCommand(Node node, string command, IList<KeyValuePair<string, string>> args, byte[] body)
        {
            try
            {
                lock (Nodes) return FileCommandLocked(node, command, args, body);
            }
            catch (DeviceError e)
            {
                return Reply(e.Message);
            }
            catch (IOException e)
            {
                return Reply("64\r\n" + e.Message + "\r\n");
            }
        }

        byte[] FileCommandLocked(Node node, string command, IList<KeyValuePair<string, string>> args, byte[] body)
        {
            long start, end;
            switch (command)
            {
                case "GetFileList":
                    var dir = Existing(node, Arg(args, "F") ?? "/");
                    if (!Directory.Exists(dir)) throw new DeviceError("60", "not a directory");
                    var list = new StringBuilder("20\r\n");
                    foreach (var d in Directory.GetDirectories(dir).OrderBy(x => x))
                        list.AppendFormat("D\t{0}\t0\tdrwx\t{1:yyyy-MM-dd HH:mm:ss}\r\n", Path.GetFileName(d), Directory.GetLastWriteTime(d));
                    foreach (var f in Directory.GetFiles(dir).OrderBy(x => x))
                        list.AppendFormat("F\t{0}\t{1}\t-rw-\t{2:yyyy-MM-dd HH:mm:ss}\t{3}\t{4:yyyy-MM-dd HH:mm:ss}\r\n",
                            Path.GetFileName(f), new FileInfo(f).Length, File.GetLastWriteTime(f), Sha1(f), DateTime.Now);
                    return Reply(list.ToString());

                case "ReadFile":
                    var source = Existing(node, Arg(args, "F"));
                    if (!File.Exists(source)) throw new DeviceError("60", "not a file");
                    var data = File.ReadAllBytes(source);
                    if (Range(args, out start, out end))
                    {
                        if (start >= data.Length && data.Length > 0) throw new DeviceError("64", "range past the end");
                        end = Math.Min(end, data.Length);
                    }
                    else
                    {
                        end = data.Length;
                    }
                    var header = Encoding.ASCII.GetBytes(string.Format("20\r\n{0}-{1}/{2}\r\n\r\n", start, end, data.Length));
                    return header.Concat(data.Skip((int)start).Take((int)(end - start))).ToArray();

                case "WriteFile":
                    var target = Local(node, Arg(args, "F"));
                    if (Directory.Exists(target)) throw new DeviceError("64", "a directory");
                    bool ranged = Range(args, out start, out end);
                    if (ranged && end - start != body.Length) throw new DeviceError("64", "range and data differ");
                    long before = File.Exists(target) ? new FileInfo(target).Length : 0;
                    long after = ranged ? Math.Max(before, end) : body.Length;
                    if (Used(node) - before + after > StorageBytes) throw new DeviceError("65", "storage full");
                    if (ranged && start > before) throw new DeviceError("64", "range past the end");
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (var file = new FileStream(target, ranged ? FileMode.OpenOrCreate : FileMode.Create, FileAccess.Write))
                    {
                        file.Seek(start, SeekOrigin.Begin);
                        file.Write(body, 0, body.Length);
                    }
                    return Reply("20\r\n");

                case "DeleteFile":
                    if (body.Length == 0) throw new DeviceError("42", "no files");
                    foreach (var path in Lines(body).Select(l => Existing(node, l)))
                    {
                        if (File.Exists(path)) File.Delete(path);
                        else Directory.Delete(path, true);
                    }
                    return Reply("20\r\n");

                case "MoveFile":
                    // Lines in pairs: a path, then where it goes.
                    var lines = Lines(body);
                    if (lines.Length == 0) throw new DeviceError("42", "no files");
                    if (lines.Length % 2 != 0) throw new DeviceError("43", "a path without its destination");
                    for (int i = 0; i < lines.Length; i += 2)
                    {
                        var from = Existing(node, lines[i]);
                        var to = Local(node, lines[i + 1]);
                        if (File.Exists(to) || Directory.Exists(to)) throw new DeviceError("64", "exists: " + lines[i + 1]);
                        Directory.CreateDirectory(Path.GetDirectoryName(to));
                        if (File.Exists(from)) File.Move(from, to);
                        else Directory.Move(from, to);
                    }
                    return Reply("20\r\n");

                case "CreateDirectory":
                    if (body.Length == 0) throw new DeviceError("42", "no directories");
                    foreach (var path in Lines(body).Select(l => Local(node, l)))
                    {
                        if (File.Exists(path)) throw new DeviceError("64", "a file is there");
                        Directory.CreateDirectory(path);
                    }
                    return Reply("20\r\n");

                case "GetStorageInfo":
                    var mount = Arg(args, "F") ?? "/";
                    if (!Directory.Exists(Existing(node, mount))) throw new DeviceError("60", "not a directory");
                    long blocks = StorageBytes / BlockSize, free = blocks - (Used(node) + BlockSize - 1) / BlockSize;
                    long inodes = 65536, usedInodes = Directory.EnumerateFileSystemEntries(NodeFolder(node), "*", SearchOption.AllDirectories).Count();
                    return Reply(string.Format(CultureInfo.InvariantCulture,
                        "20\r\nMountPath={0}\r\nBlockSize={1}\r\nFragmentSize={1}\r\nFileSystemBlocks={2}\r\nFreeBlocks={3}\r\nAvailableBlocks={3}\r\n" +
                        "InodeCount={4}\r\nFreeInodeCount={5}\r\nAvailableInodeCount={5}\r\nFileSystemId={6}\r\nMountFlags=0\r\nMaxFilenameLength=255\r\n",
                        mount, BlockSize, blocks, free, inodes, inodes - usedInodes, Convert.ToUInt64(node.MacWithoutSeparator, 16)));

                case "GetFileHash":
                    var hashed = Existing(node, Arg(args, "F"));
                    if (!File.Exists(hashed)) throw new DeviceError("60", "not a file");
                    return Reply("20\r\n" + Sha1(hashed) + "\r\n");

                case "BeginTransferContents":
                    node.State["Contents"] = "transferring";
                    return Reply("20\r\n");
                case "EndTransferContents":
                    string contents;
                    if (!node.State.TryGetValue("Contents", out contents) || contents != "transferring") throw new DeviceError("43", "no transfer begun");
                    node.State["Contents"] = "ready";
                    return Reply("20\r\n");

                case "UploadFile":
                    string name;
                    var upload = Multipart(body, out name);
                    if (name == "SYSTEM/FIRMWARE") KeepFirmware(node, upload);
                    var uploaded = Local(node, "upload/" + name);
                    Directory.CreateDirectory(Path.GetDirectoryName(uploaded));
                    File.WriteAllBytes(uploaded, upload);
                    return Reply("20\r\n");
                case "UploadFirmware":
                    KeepFirmware(node, body);
                    return Reply("20\r\n");
                case "CommitFirmware":
                    if (node.PendingFirmware == null) throw new DeviceError("60", "no firmware uploaded");
                    var version = node.PendingFirmware;
                    return Reply(Async(node, "updating firmware", false, () =>
                    {
                        node.Firmware = version;
                        node.PendingFirmware = null;
                        return "21\r\n";
                    }));
            }
            return null;
        }

        /// <summary>
        /// A firmware image begins ".VUP", two bytes, then the model name and the version, each
        /// after its big-endian length. The node keeps it until a commit installs it.
        /// </summary>
        void KeepFirmware(Node node, byte[] image)
        {
            if (image.Length == 0) throw new DeviceError("42", "no firmware");
            if (image.Length < 10 || Encoding.ASCII.GetString(image, 0, 4) != ".VUP") throw new DeviceError("43", "not a firmware image");
            int nameLength = image[6] << 8 | image[7];
            if (8 + nameLength + 2 > image.Length) throw new DeviceError("43", "firmware header cut short");
            int versionLength = image[8 + nameLength] << 8 | image[9 + nameLength];
            if (10 + nameLength + versionLength > image.Length) throw new DeviceError("43", "firmware header cut short");
            var model = Encoding.ASCII.GetString(image, 8, nameLength);
            if (model != node.Model) throw new DeviceError("43", "firmware for " + model + ", not " + node.Model);
            File.WriteAllBytes(Path.Combine(NodeFolder(node), ".firmware"), image);
            node.PendingFirmware = Encoding.ASCII.GetString(image, 10 + nameLength, versionLength);
        }

        /// <summary>The one part of a multipart/form-data body: its name and its bytes.</summary>
        static byte[] Multipart(byte[] body, out string name)
        {
            var text = Encoding.GetEncoding("ISO-8859-1").GetString(body);
            int lineEnd = text.IndexOf("\r\n", StringComparison.Ordinal), headEnd = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (!text.StartsWith("--") || lineEnd < 0 || headEnd < 0) throw new DeviceError("43", "not multipart");
            var boundary = text.Substring(0, lineEnd);
            var disposition = text.Substring(lineEnd, headEnd - lineEnd);
            int nameAt = disposition.IndexOf("name=\"", StringComparison.Ordinal);
            int dataEnd = text.IndexOf("\r\n" + boundary + "--", headEnd, StringComparison.Ordinal);
            if (nameAt < 0 || dataEnd < 0) throw new DeviceError("43", "bad multipart");
            name = disposition.Substring(nameAt + 6, disposition.IndexOf('"', nameAt + 6) - nameAt - 6);
            return body.Skip(headEnd + 4).Take(dataEnd - headEnd - 4).ToArray();
        }
    }
}
