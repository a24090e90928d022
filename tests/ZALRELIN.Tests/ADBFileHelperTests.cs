using System;
using System.IO;
using Xunit;

namespace ZALRELIN.Tests
{
    using ZALRELIN.Device;
    using ZALRELIN.Device.Android;

    [Collection("device")]
    public sealed class ADBFileHelperTests : IDisposable
    {
        private readonly DeviceFixture fixture;
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly byte[] content = new byte[200000];

        public ADBFileHelperTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
            Directory.CreateDirectory(this.folder);
            new Random(7).NextBytes(this.content);
        }

        public void Dispose()
        {
            Directory.Delete(this.folder, true);
        }

        private static bool Complete(AsyncTask task)
        {
            task.Start();
            return task.WaitResult(-1).IsSuccessCompleted;
        }

        private string OnDevice(string devicePath)
        {
            return Path.Combine(this.fixture.Folder, devicePath.TrimStart('/'));
        }

        [Fact]
        public void PushFileFromALocalPathAndFromAStreamSource()
        {
            string local = Path.Combine(this.folder, "pushed.bin");
            File.WriteAllBytes(local, this.content);

            Assert.True(Complete(ADBFileHelper.PushFile(this.fixture.Serial, local, "/sdcard/from-path.bin", false, null, null)));
            Assert.Equal(this.content, File.ReadAllBytes(this.OnDevice("/sdcard/from-path.bin")));

            // A destination ending in a slash is a folder, so the file keeps its local name,
            // pushed.bin.
            Assert.True(Complete(ADBFileHelper.PushFile(this.fixture.Serial, new FileSource(local), "/sdcard/", false, null, null)));
            Assert.Equal(this.content, File.ReadAllBytes(this.OnDevice("/sdcard/pushed.bin")));
        }

        [Fact]
        public void PullFileToALocalPathAndIntoAStreamStorage()
        {
            File.WriteAllBytes(this.OnDevice("/sdcard/pull.bin"), this.content);
            string local = Path.Combine(this.folder, "pulled.bin");
            string stored = Path.Combine(this.folder, "stored.bin");

            Assert.True(Complete(ADBFileHelper.PullFile(this.fixture.Serial, "/sdcard/pull.bin", local, true, null, null)));
            Assert.Equal(this.content, File.ReadAllBytes(local));

            Assert.True(Complete(ADBFileHelper.PullFile(this.fixture.Serial, "/sdcard/pull.bin", new FileStorage(stored), false, null, null)));
            Assert.Equal(this.content, File.ReadAllBytes(stored));
        }

        [Fact]
        public void PullingAPathThatIsNotOnTheDeviceFails()
        {
            string stored = Path.Combine(this.folder, "stored.bin");

            Assert.False(Complete(ADBFileHelper.PullFile(this.fixture.Serial, "/sdcard/absent.bin", Path.Combine(this.folder, "x"), false, null, null)));
            Assert.False(Complete(ADBFileHelper.PullFile(this.fixture.Serial, "/sdcard/absent.bin", new FileStorage(stored), false, null, null)));
            // The failed pull into a FileStorage must not leave an empty file behind.
            Assert.False(File.Exists(stored));
        }

        [Fact]
        public void DeleteFileRemovesTheRemoteFile()
        {
            File.WriteAllBytes(this.OnDevice("/sdcard/delete.bin"), this.content);
            string local = Path.Combine(this.folder, "delete.bin");

            // The local file was never written, so this only checks that DeleteFile did not create
            // it.
            Assert.True(Complete(ADBFileHelper.DeleteFile(this.fixture.Serial, local, "/sdcard/delete.bin", false, null, null)));
            Assert.False(File.Exists(this.OnDevice("/sdcard/delete.bin")));
            Assert.False(File.Exists(local));
        }
    }
}
