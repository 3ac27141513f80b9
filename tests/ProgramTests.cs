using System;
using System.IO;
using Sitecore.Framework.Publishing.Data.Tools;
using Xunit;

namespace Sitecore.Framework.Publishing.Data.Tools.Tests
{
    /// <summary>
    /// Runs the program as its start command does, in a working folder of its own; one class, so that no two tests
    /// share the working folder or the console at once.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("schematool").FullName;

        public ProgramTests()
        {
            Directory.SetCurrentDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            Directory.Delete(_folder, recursive: true);
        }

        [Fact]
        public void MissingGlobalConfigFolderFails()
        {
            Assert.Equal(-1, Program.Main(new[] { "list" }));
        }
    }
}
