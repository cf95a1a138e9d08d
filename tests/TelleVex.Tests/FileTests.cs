using System;
using System.IO;
using System.Linq;
using System.Text;
using TelleVex.MiraRia;
using TelleVex.Scheduler;
using TelleVex.Utilities;
using Xunit;

namespace TelleVex.Tests
{
    /// <summary>The file and firmware commands against the files the stand-in keeps for each node.</summary>
    [Collection("StandIn")]
    public class FileTests : IDisposable
    {
        private readonly StandIn standIn;
        /// <summary>
        /// xUnit builds a new instance for each test, so the GUID gives each test its own folder,
        /// and Dispose removes it with everything in it.
        /// </summary>
        private readonly string local = Path.Combine(Path.GetTempPath(), "filetests-" + Guid.NewGuid().ToString("N"));

        public FileTests(StandIn standIn)
        {
            this.standIn = standIn;
            Directory.CreateDirectory(local);
        }

        public void Dispose() { Directory.Delete(local, true); }

        /// <summary>
        /// Content is written only when given, so Local("x") can also name an output file or a file
        /// that must not exist.
        /// </summary>
        string Local(string name, byte[] content = null)
        {
            var path = Path.Combine(local, name);
            if (content != null) File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>
        /// The leading slash is trimmed because Path.Combine drops the folder when the second part
        /// is rooted.
        /// </summary>
        string OnDevice(string path) { return Path.Combine(standIn.Devices.NodeFolder(standIn.Device("slave1")), path.TrimStart('/')); }

        /// <summary>
        /// (byte)(i * 7) alone repeats every 256 bytes; adding i / 251 shifts it, so i and i + 256
        /// always hold different bytes and misplaced blocks show.
        /// </summary>
        static byte[] Bytes(int length) { return Enumerable.Range(0, length).Select(i => (byte)(i * 7 + i / 251)).ToArray(); }

        [Fact]
        public void WholeFilesWriteAndReadBackInBlocks()
        {
            var content = Bytes(50000);
            // Small block lengths split 50000 bytes into many blocks, which is why more than two
            // progress events are expected.
            Assert.True(MiraRiaDataTransferRequest.SetTransferBlockLength(2048, 4096, 8192));
            try
            {
                var write = new WriteAllFile(standIn.Slave1, Local("up.bin", content), "/blocks/up.bin");
                int progress = 0;
                write.OnTransferProgressUpdate += (s, e) => progress++;
                Assert.Equal(MiraRiaResultCode.OK, standIn.Run(new MiraRiaDataTransferJob(5, write)));
                Assert.True(progress > 2);
                Assert.Equal(content, File.ReadAllBytes(OnDevice("/blocks/up.bin")));

                var read = new ReadAllFile(standIn.Slave1, Local("down.bin"), "/blocks/up.bin");
                Assert.Equal(MiraRiaResultCode.OK, standIn.Run(new MiraRiaDataTransferJob(5, read)));
                // The total length reported by the read is the whole remote file, 50000 bytes.
                Assert.Equal(50000, read.GetTotalDataLength());
                Assert.Equal(content, File.ReadAllBytes(Local("down.bin")));
            }
            finally
            {
                // Restored in finally because the setting is static and shared by every later
                // transfer.
                MiraRiaDataTransferRequest.SetTransferBlockLength(65536, 524288, 536870912);
            }
            // A first value of 1024 is refused, and so is a first value larger than the second.
            Assert.False(MiraRiaDataTransferRequest.SetTransferBlockLength(1024, 4096, 8192));
            Assert.False(MiraRiaDataTransferRequest.SetTransferBlockLength(8192, 4096, 16384));
        }

        [Fact]
        public void RangesReadAndWritePartsOfAFile()
        {
            var content = Bytes(1000);
            var file = Local("part.bin", content);
            var write = new WriteFile(standIn.Slave1, file, "/part.bin");
            // Ranges run from start up to end, so 0 to 600 and then 600 to 1000 together write the
            // whole 1000 bytes.
            write.SetTransferRange(0, 600);
            Assert.Equal(MiraRiaResultCode.OK, standIn.Run(write));
            write = new WriteFile(standIn.Slave1, file, "/part.bin");
            write.SetTransferRange(600, 1000);
            Assert.Equal(MiraRiaResultCode.OK, standIn.Run(write));
            Assert.Equal(content, File.ReadAllBytes(OnDevice("/part.bin")));

            var read = new ReadFile(standIn.Slave1, Local("middle.bin"), "/part.bin");
            read.SetTransferRange(100, 300);
            Assert.Equal(MiraRiaResultCode.OK, standIn.Run(read));
            // The remote size is the whole file, 1000, even though only 200 bytes were read.
            Assert.Equal(1000, read.GetRemoteFileSize());
            // The read bytes land at their own offsets in the local file, so the first 100 local
            // bytes are skipped before comparing with bytes 100 to 299.
            Assert.Equal(content.Skip(100).Take(200), File.ReadAllBytes(Local("middle.bin")).Skip(100));
            // Kept to show later that a range cannot be changed after a transfer.
            var done = read;

            read = new ReadFile(standIn.Slave1, Local("past.bin"), "/part.bin");
            read.SetTransferRange(2000, 3000);
            // A range starting past the 1000-byte file fails with GeneralFileIoError.
            Assert.Equal(MiraRiaResultCode.GeneralFileIoError, standIn.Run(read));
            // Past the end of the node's file (the local range must exist: the library reads it all).
            write = new WriteFile(standIn.Slave1, Local("long.bin", Bytes(2000)), "/part.bin");
            write.SetTransferRange(1500, 1600);
            // RetryLimit 0 makes the job report the first failure instead of trying again.
            Assert.Equal(MiraRiaResultCode.GeneralFileIoError, standIn.Run(new MiraRiaJob(5, write) { RetryLimit = 0 }));
            Assert.Equal(MiraRiaResultCode.FileNotFound, standIn.Run(new ReadFile(standIn.Slave1, Local("none.bin"), "/no/such.bin")));
            // The local file ends before the range does.
            write = new WriteFile(standIn.Slave1, Local("short.bin", Bytes(100)), "/short.bin");
            write.SetTransferRange(0, 500);
            // The local file has 100 bytes but the range asks for 500, so sending fails.
            Assert.Equal(MiraRiaResultCode.SendFailure, standIn.Run(new MiraRiaJob(5, write) { RetryLimit = 0 }));

            // Cancelled between two blocks (a bandwidth limit of 1000 bytes a second sends blocks of 1000).
            write = new WriteFile(standIn.Slave1, Local("slow.bin", Bytes(5000)), "/slow.bin") { BandWidthLimitBytesPerSecond = 1000 };
            // The handler cancels at the first progress update; Request is called directly, and
            // both its return value and ResultCode must say Canceled.
            write.OnTransferProgressUpdate += (s, e) => write.CancelRequest();
            Assert.Equal(MiraRiaResultCode.Canceled, write.Request());
            Assert.Equal(MiraRiaResultCode.Canceled, write.ResultCode);

            // A start after the end throws, as does any range set once a transfer has run.
            Assert.Throws<InvalidOperationException>(() => new ReadFile(standIn.Slave1, file, "/part.bin").SetTransferRange(300, 100));
            Assert.Throws<InvalidOperationException>(() => done.SetTransferRange(0, 10)); // after a transfer
        }

        /// <summary>Hands a reply to the request's own parsing.</summary>
        class Replied : ReadFile
        {
            /// <summary>
            /// The node and paths are placeholders; this request is never sent, only its header
            /// parsing is called.
            /// </summary>
            public Replied() : base(new NodeInfo(), "x", "y") { }
            public int Header(string reply, long start)
            {
                // Only the start matters here: the parser compares it with the start in the reply.
                SetTransferRange(start, 0);
                var bytes = Encoding.ASCII.GetBytes(reply);
                // Returns how many bytes the header took, or 0 when the header is incomplete or
                // reports a failure.
                return ParseGetFileHeader(bytes, bytes.Length);
            }
        }

        [Fact]
        public void ReadFileHeaderParsing()
        {
            // Result line "20", then range and total as start-end/total, then a blank line: 4 + 14
            // + 2 = 20 bytes, so the body starts at byte 20.
            const string header = "20\r\n100-200/1000\r\n\r\n";
            var request = new Replied();
            Assert.Equal(header.Length, request.Header(header + "body", 100));
            Assert.Equal(1000, request.GetRemoteFileSize());
            // The blank line ends exactly where the bytes read end.
            Assert.Equal(header.Length, new Replied().Header(header, 100));
            // A reply with another code and a message gives 0, as does a range line whose blank
            // line has not arrived yet.
            Assert.Equal(0, new Replied().Header("60\r\nno such file\r\n", 0));
            Assert.Equal(0, new Replied().Header("20\r\n100-200/1000\r\n", 100));
            // The reply's start of 100 does not match the requested 50, which throws
            // InvalidDataException.
            Assert.Throws<InvalidDataException>(() => new Replied().Header(header, 50));
        }

        [Fact]
        public void ListingsAndStorageFigures()
        {
            Assert.Equal(MiraRiaResultCode.OK, standIn.Run(new WriteFile(standIn.Slave1, Local("a.bin", Bytes(5000)), "/list/a.bin")));
            Directory.CreateDirectory(OnDevice("/list/sub"));
            var list = new GetFileList(standIn.Slave1);
            list.SetPathName("/list");
            Assert.Equal(MiraRiaResultCode.OK, standIn.Run(list));
            // "sub" comes before "a.bin" although it sorts after it by name.
            Assert.Equal(new[] { "sub", "a.bin" }, list.Files.Select(f => f.Name));
            Assert.Equal(SxFileType.Directory, list.Files[0].Type);
            var a = list.Files[1];
            Assert.Equal(SxFileType.Normal, a.Type);
            Assert.Equal(5000, a.Size);
            // The listed hash equals the SHA-1 of the local copy, so the upload arrived intact.
            Assert.Equal(Sha1hashUtil.CalcLocalFileHash(Local("a.bin")), a.Hash);
            Assert.True(Math.Abs((a.Timestamp - DateTime.Now).TotalMinutes) < 2);

            list.SetPathName("/nowhere");
            Assert.Equal(MiraRiaResultCode.FileNotFound, standIn.Run(list));
            // A failed listing leaves Files empty rather than keeping the earlier entries.
            Assert.Empty(list.Files);

            var storage = new GetStorageInfo(standIn.Slave1);
            Assert.Equal(MiraRiaResultCode.OK, standIn.Run(storage));
            Assert.Equal("/", storage.MountPath);
            Assert.Equal(4096u, storage.BlockSize);
            // Blocks are total storage divided by 4096 with integer division; files written
            // earlier leave fewer available.
            Assert.Equal((ulong)standIn.Devices.StorageBytes / 4096, storage.FileSystemBlocks);
            Assert.True(storage.AvailableBlocks < storage.FileSystemBlocks);
            Assert.Equal(255u, storage.MaxFilenameLength);
            storage.SetTargetPath("/nowhere");
            Assert.Equal(MiraRiaResultCode.FileNotFound, standIn.Run(storage));
        }

        [Fact]
        public void DirectoriesMovesAndDeletes()
        {
            var create = new CreateDirectory(standIn.Slave1);
            // Called directly, before any directory is added, so the missing body is caught
            // without sending.
            Assert.Equal(MiraRiaResultCode.DataBodyMissing, create.Request());
            // The parent /tree is not created first, and the non-ASCII name must arrive unchanged.
            create.Directories.AddRange(new[] { "/tree/one", "/tree/two", "/tree/日本語" });
            Assert.Equal(MiraRiaResultCode.OK, standIn.Run(create));
            Assert.True(Directory.Exists(OnDevice("/tree/two")));
            Assert.True(Directory.Exists(OnDevice("/tree/日本語")));

            Assert.Equal(MiraRiaResultCode.OK, standIn.Run(new WriteFile(standIn.Slave1, Local("m.bin", Bytes(10)), "/tree/one/m.bin")));
            var move = new MoveFile(standIn.Slave1);
            // Files holds the source path and then the destination path.
            move.Files.AddRange(new[] { "/tree/one/m.bin", "/tree/two/n.bin" });
            Assert.Equal(MiraRiaResultCode.OK, standIn.Run(move));
            Assert.True(File.Exists(OnDevice("/tree/two/n.bin")));
            Assert.False(File.Exists(OnDevice("/tree/one/m.bin")));

            var delete = new DeleteFile(standIn.Slave1);
            // /tree/one is empty at this point because its only file was moved away.
            delete.Files.AddRange(new[] { "/tree/two/n.bin", "/tree/one" });
            Assert.Equal(MiraRiaResultCode.OK, standIn.Run(delete));
            Assert.False(File.Exists(OnDevice("/tree/two/n.bin")));
            Assert.False(Directory.Exists(OnDevice("/tree/one")));
            // Running the same delete again fails because both targets are already gone.
            Assert.Equal(MiraRiaResultCode.FileNotFound, standIn.Run(delete));
            Assert.Equal(MiraRiaResultCode.DataBodyMissing, new MoveFile(standIn.Slave1).Request());
        }

        [Fact]
        public void HashesCompareWithTheLocalFile()
        {
            var file = Local("h.bin", Bytes(3000));
            Assert.Equal(MiraRiaResultCode.OK, standIn.Run(new WriteFile(standIn.Slave1, file, "/h.bin")));
            var hash = new GetFileHash(standIn.Slave1, "/h.bin");
            Assert.Equal(MiraRiaResultCode.OK, standIn.Run(hash));
            // The node's hash string passes the format check, while "12345" fails it.
            Assert.True(Sha1hashUtil.IsValidFormat(hash.HashString));
            Assert.Equal(Sha1hashUtil.CalcLocalFileHash(file), hash.HashString);
            // One byte shorter gives a different hash, so the comparison really depends on the
            // content.
            File.WriteAllBytes(file, Bytes(2999));
            Assert.NotEqual(Sha1hashUtil.CalcLocalFileHash(file), hash.HashString);
            Assert.False(Sha1hashUtil.IsValidFormat("12345"));
            Assert.Equal(MiraRiaResultCode.FileNotFound, standIn.Run(new GetFileHash(standIn.Slave1, "/none.bin")));
        }

        static byte[] Firmware(string model, string version)
        {
            // The ".VUP" mark, zero bytes and one length byte, then the model, a zero byte and one
            // length byte, then the version; each length is one byte, so names must stay under 256
            // characters.
            var header = new[] { (byte)'.', (byte)'V', (byte)'U', (byte)'P', (byte)0, (byte)0, (byte)0, (byte)model.Length }
                .Concat(Encoding.ASCII.GetBytes(model)).Concat(new[] { (byte)0, (byte)version.Length }).Concat(Encoding.ASCII.GetBytes(version));
            return header.Concat(Bytes(2000)).ToArray();
        }

        [Fact]
        public void FirmwareUploadsAndCommits()
        {
            var parser = new FirmwareBinaryParser();
            Assert.True(parser.LoadFile(Local("fw.bin", Firmware("VX-R1", "3.1.0"))));
            Assert.Equal("VX-R1", parser.ModelName);
            Assert.Equal("3.1.0", parser.VersionString);
            // Plain bytes without the header fail and leave IsValidData false; a missing file also
            // fails.
            Assert.False(parser.LoadFile(Local("bad.bin", Bytes(100))));
            Assert.False(parser.IsValidData);
            Assert.False(parser.LoadFile(Local("missing.bin")));

            var slave1 = standIn.Device("slave1");
            // Committing before any upload finds nothing to commit.
            Assert.Equal(MiraRiaResultCode.FileNotFound, standIn.Run(new CommitFirmware(standIn.Slave1)));
            // Firmware naming VX-T1 is refused for slave1, while the VX-R1 file below is accepted.
            Assert.Equal(MiraRiaResultCode.DataBodyError, standIn.Run(new UploadFirmware(standIn.Slave1, Local("other.bin", Firmware("VX-T1", "9.0.0")))));
            Assert.Equal(MiraRiaResultCode.OK, standIn.Run(new UploadFirmware(standIn.Slave1, Local("fw.bin"))));
            // Uploading does not change the running version; only the commit does, and it
            // completes asynchronously.
            Assert.Equal("1.0.0", slave1.Firmware);
            Assert.Equal(MiraRiaResultCode.CompleteAsyncCmd, standIn.Run(new CommitFirmware(standIn.Slave1)));
            Assert.Equal("3.1.0", slave1.Firmware);

            Assert.Equal(MiraRiaResultCode.OK, standIn.Run(new UploadFile(standIn.Slave1, UploadFileType.ImageStartup, Local("fw.bin"))));
            // A startup-image upload is stored under /upload/IMAGE/STARTUP byte for byte.
            Assert.Equal(File.ReadAllBytes(Local("fw.bin")), File.ReadAllBytes(OnDevice("/upload/IMAGE/STARTUP")));

            // Ending a content transfer that never began is refused; begin followed by end
            // succeeds.
            Assert.Equal(MiraRiaResultCode.DataBodyError, standIn.Run(new EndTransferContents(standIn.Slave1)));
            Assert.Equal(MiraRiaResultCode.OK, standIn.Run(new BeginTransferContents(standIn.Slave1)));
            Assert.Equal(MiraRiaResultCode.OK, standIn.Run(new EndTransferContents(standIn.Slave1)));
        }
    }
}
