using System;
using System.IO;
using Printer;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A temporary folder, deleted on Dispose.
    /// </summary>
    public sealed class TempFolder : IDisposable
    {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ralnevan-" + Guid.NewGuid().ToString("N"));

        public TempFolder() { Directory.CreateDirectory(Path); }

        public string File(string name, byte[] content)
        {
            string path = System.IO.Path.Combine(Path, name);
            System.IO.File.WriteAllBytes(path, content);
            return path;
        }

        public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
    }

    /// <summary>
    /// The printer stand-in on a free loopback port, its file system in a temporary folder.
    /// Users: ann (manager, no password), bob (admin, password "secret").
    /// </summary>
    public sealed class PrinterFixture : IDisposable
    {
        public readonly TempFolder Files = new TempFolder();
        public readonly PrinterDevice Device;

        public PrinterFixture()
        {
            Device = new PrinterDevice(new[] { "--port", "0", "--user", "ann:manager", "--user", "bob:admin:secret", "--name", "Test printer", Files.Path });
            Device.Start();
        }

        public string Local(string name) { return System.IO.Path.Combine(Files.Path, name); }

        public void Dispose()
        {
            Device.Stop();
            Files.Dispose();
        }
    }
}
