namespace Tests
{
    using System;
    using System.IO;
    using Xunit;

    /// <summary>
    /// A fresh stand-in root for one test: AZURE_STANDIN_ROOT points at a new temporary folder while
    /// the test runs. The HTTPS stand-in serves the root the test run started with (ServerRoot): a test
    /// that calls it seeds that root (served: true), under names of its own, and leaves it in place.
    /// </summary>
    public class StandInRoot : IDisposable
    {
        public static readonly string ServerRoot = Environment.GetEnvironmentVariable("AZURE_STANDIN_ROOT");

        readonly bool served;

        public StandInRoot(bool served = false)
        {
            this.served = served;
            Folder = served ? ServerRoot : Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("AZURE_STANDIN_ROOT", Folder);
        }

        public string Folder { get; }

        /// <summary>Writes a file at a service address ("host/path") below the root.</summary>
        public string Seed(string address, string content)
        {
            var file = Path.Combine(Folder, address);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
            return file;
        }

        public string Text(string address) => File.ReadAllText(Path.Combine(Folder, address));

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("AZURE_STANDIN_ROOT", ServerRoot);
            if (!served)
            {
                Directory.Delete(Folder, true);
            }
        }
    }
}
