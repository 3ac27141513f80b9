/*
 * Runs Program.Main end to end against real SQLite files. Each test starts from master.db and
 * web.db with nothing installed, drives the commands through Run, and checks three things: the
 * exit code, the captured console text, and what the databases hold afterwards, through Query and
 * Tables. The expected numbers follow the shipped scripts: the Jobs schema's highest script is 2
 * and the Manifest schema's is 1, so 2 is the latest available version. A refused or failed
 * command ends with -1, and a finished one ends with 0, even one that did nothing for lack of
 * force.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Sitecore.Framework.Publishing.Data.Tools.Tests
{
    /// <summary>
    /// Runs the program as its start command does, in a working folder of its own that holds the shipped
    /// config/global (databases master.db and web.db); one class, so that no two tests share the working folder or
    /// the console at once.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private const string AllTables = "PublishJobQueue,PublishJobs,PublishManifests,SchemaVersions";
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own temporary folder
        /// holding only the shipped config.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("schematool").FullName;

        public ProgramTests()
        {
            // Drops any pooled connections from an earlier test before the working folder changes.
            SqliteConnection.ClearAllPools();
            // The databases end up here and not beside the program, as Query's paths show, so each
            // test starts with fresh files.
            Directory.SetCurrentDirectory(_folder);
            var global = Directory.CreateDirectory(Path.Combine("config", "global")).FullName;
            foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "config", "global")))
            {
                File.Copy(file, Path.Combine(global, Path.GetFileName(file)));
            }
        }

        public void Dispose()
        {
            // Pooled connections keep the database files open; releasing them first lets the
            // folder be deleted, which could otherwise fail while a file is still held.
            SqliteConnection.ClearAllPools();
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            Directory.Delete(_folder, recursive: true);
        }

        private static (int ExitCode, string Output) Run(params string[] args)
        {
            var output = new StringWriter();
            Console.SetOut(output);
            return (Program.Main(args), output.ToString());
        }

        private string Query(string database, string sql)
        {
            SqliteConnection.ClearAllPools();
            using var connection = new SqliteConnection($"Data Source={Path.Combine(_folder, database)}");
            connection.Open();
            var command = connection.CreateCommand();
            command.CommandText = sql;
            // Convert.ToString turns a NULL result (DBNull) into an empty string, so Tables gives
            // "" for a database with no tables.
            return Convert.ToString(command.ExecuteScalar());
        }

        /// <summary>
        /// Table names are joined by commas in name order, for example
        /// "PublishJobs,PublishManifests,SchemaVersions" after version 1. SchemaVersions is the
        /// installer's own table.
        /// </summary>
        private string Tables(string database) =>
            Query(database, "SELECT group_concat(name) FROM (SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name)");

        [Fact]
        public void HelpListsTheCommands()
        {
            // With no arguments the program prints the help and exits 0. Each command name is
            // looked for with two spaces before it and one after, as it stands in the command
            // list.
            var (exitCode, output) = Run();
            Assert.Equal(0, exitCode);
            Assert.Contains("[ TOOL ]", output);
            foreach (var command in new[] { "list", "upgrade", "downgrade", "reset" })
            {
                Assert.Contains($"  {command} ", output);
            }

            (exitCode, output) = Run("downgrade", "-h");
            Assert.Equal(0, exitCode);
            Assert.Contains("--version <Version>", output);
            Assert.Contains("-f|--force", output);
        }

        [Fact]
        public void ListShowsEachDatabaseWithItsVersions()
        {
            var (exitCode, output) = Run("list");
            Assert.Equal(0, exitCode);
            // The columns are installed version, available version and database: nothing is
            // installed yet, and 2 is the highest script number.
            Assert.Contains("[ 0 ]\t\t\t[ 2 ]\t\t\t[ Master ]", output);
            Assert.Contains("[ 0 ]\t\t\t[ 2 ]\t\t\t[ Web ]", output);
        }

        [Fact]
        public void ListDetailsShowsEachSchemaWithoutThePrefix()
        {
            // After version 1, Jobs is one step below its highest script 2, while Manifest, whose
            // highest is 1, is up to date. Both are shown without the prefix that SchemaVersions
            // stores with the name.
            Run("upgrade", "--version", "1");
            var (exitCode, output) = Run("list", "-d");
            Assert.Equal(0, exitCode);
            Assert.Contains("Database: [ Web ]", output);
            Assert.Contains("[ 1 ]\t\t\t[ 2 ] \t\t\t[ Jobs ]", output);
            Assert.Contains("[ 1 ]\t\t\t[ 1 ] \t\t\t[ Manifest ]", output);
        }

        [Fact]
        public void UpgradeInstallsUpToTheVersionThenSkips()
        {
            // Each database reports one step from v0 to v1. Version 1 creates every table except
            // PublishJobQueue, which comes with version 2.
            Assert.Contains("Database: [ Master ] ... COMPLETE [ v0 => v1 ]", Run("upgrade", "--version", "1").Output);
            Assert.Equal("PublishJobs,PublishManifests,SchemaVersions", Tables("web.db"));

            // Without --version the upgrade goes to the latest available version, 2.
            var (exitCode, output) = Run("upgrade");
            Assert.Equal(0, exitCode);
            Assert.Contains("Database: [ Web ] ... COMPLETE [ v1 => v2 ]", output);
            Assert.Equal(AllTables, Tables("master.db"));
            Assert.Equal(AllTables, Tables("web.db"));

            // A version below the installed one does not downgrade: the upgrade runs nothing and
            // reports each database as skipped at v2.
            Assert.Contains("Database: [ Master ] ... SKIPPED (Already v2)", Run("upgrade", "--version", "0").Output);
        }

        [Fact]
        public void DowngradeWithForceRunsTheDowngradeScripts()
        {
            Run("upgrade");
            // Going from 2 to 1 removes PublishJobQueue again and records version 1 for Jobs under
            // its full schema name.
            var (exitCode, output) = Run("downgrade", "--version", "1", "-f");
            Assert.Equal(0, exitCode);
            Assert.Contains("Database: [ Web] ... COMPLETE [ v2 => v1 ]", output);
            Assert.Equal("PublishJobs,PublishManifests,SchemaVersions", Tables("master.db"));
            Assert.Equal("1", Query("web.db", "SELECT Version FROM SchemaVersions WHERE Name = 'Sitecore.Framework.Publishing.Jobs'"));
        }

        [Fact]
        public void ResetWithForceRecreatesTheSchema()
        {
            Run("upgrade", "--version", "1");
            // PublishJobs has two columns at version 1; this row shows whether reset keeps any
            // data.
            Query("master.db", "INSERT INTO PublishJobs VALUES ('job', 1)");

            // Without --version, reset rebuilds up to version 2: all four tables come back and the
            // row is gone.
            Assert.Equal(0, Run("reset", "-f").ExitCode);
            Assert.Equal(AllTables, Tables("master.db"));
            Assert.Equal("0", Query("master.db", "SELECT count(*) FROM PublishJobs"));
        }

        [Fact]
        public void VersionsAboveTheAvailableOneOrBelowZeroAreRefused()
        {
            // Version 3 lies above the available 2 and -1 lies below zero. Each refusal must leave
            // the version 1 tables as they are.
            Run("upgrade", "--version", "1");
            Assert.Equal(-1, Run("upgrade", "--version", "3").ExitCode);
            Assert.Equal(-1, Run("reset", "--version", "3", "-f").ExitCode);
            Assert.Equal(-1, Run("upgrade", "--version", "-1").ExitCode);
            Assert.Equal(-1, Run("reset", "--version", "-1", "-f").ExitCode);
            Assert.Equal("PublishJobs,PublishManifests,SchemaVersions", Tables("master.db"));
        }

        [Fact]
        public void WithoutForceNothingChanges()
        {
            Run("upgrade");
            Query("master.db", "INSERT INTO PublishJobs VALUES ('job', 1)");

            // Without -f, downgrade still exits 0 but changes nothing, and reset only asks for the
            // force option; the tables and the row stay.
            Assert.Equal(0, Run("downgrade", "--version", "0").ExitCode);
            Assert.Contains("Please use the force option", Run("reset").Output);
            Assert.Equal(AllTables, Tables("master.db"));
            Assert.Equal("1", Query("master.db", "SELECT count(*) FROM PublishJobs"));
        }

        [Fact]
        public void DowngradeIsRefusedBelowZeroWithNothingInstalledOrNotBelowTheInstalledVersion()
        {
            // With nothing installed, version 0 is not below the installed version, so it is
            // refused.
            Assert.Equal(-1, Run("downgrade", "--version", "0", "-f").ExitCode);
            Run("upgrade", "--version", "1");
            // -1 lies below zero, and 1 is not below the installed version 1; both are refused.
            Assert.Equal(-1, Run("downgrade", "--version", "-1", "-f").ExitCode);
            Assert.Equal(-1, Run("downgrade", "--version", "1", "-f").ExitCode);
            Assert.Equal("PublishJobs,PublishManifests,SchemaVersions", Tables("master.db"));
        }

        [Fact]
        public void ErrorsGiveMinusOneAndVerboseShowsTheException()
        {
            // A version that cannot be parsed gives -1 and logs only the message at Error. The
            // exception type appears only with -v, at Debug.
            var (exitCode, output) = Run("downgrade", "--version", "x", "-f");
            Assert.Equal(-1, exitCode);
            Assert.Contains("Error] The input string 'x' was not in a correct format.", output);
            Assert.DoesNotContain("System.FormatException", output);

            (exitCode, output) = Run("downgrade", "--version", "x", "-f", "-v");
            Assert.Equal(-1, exitCode);
            Assert.Contains("Debug] System.FormatException: The input string 'x'", output);

            // An unknown option also ends with -1.
            Assert.Equal(-1, Run("list", "--bogus").ExitCode);
        }

        [Fact]
        public void ErrorsAreLoggedToBothFilesBesideTheProgram()
        {
            // A fresh GUID makes the bad version unique, so the assertion can only match this
            // run's line in dated log files that stay beside the program across runs.
            var version = Guid.NewGuid().ToString("N");
            Run("upgrade", "--version", version);
            foreach (var log in new[] { "SchemaTool", "SchemaTool-Errors" })
            {
                var path = Path.Combine(AppContext.BaseDirectory, $"{log}-{DateTime.Now:yyyyMMdd}.log");
                // FileShare.ReadWrite lets the file be read while the program's logger may still
                // hold it open for writing.
                using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                Assert.Contains($"[Error] The input string '{version}' was not in a correct format.", reader.ReadToEnd());
            }
        }

        [Fact]
        public void GlobalFilesInAnySubfolderAndCaseBeatApplicationFiles()
        {
            // A file one level deeper, with an upper-case extension, is still expected to be read
            // as XML.
            var folder = Directory.CreateDirectory(Path.Combine("config", "global", "more")).FullName;
            File.WriteAllText(
                Path.Combine(folder, "SC.Scripts.XML"),
                "<Settings><Sitecore><Publishing><Services><SchemaInstaller><Options><Scripts>none</Scripts></Options></SchemaInstaller></Services></Publishing></Sitecore></Settings>");

            // Its Scripts value "none" wins over the application's own, so the installer looks for
            // BaseDirectory/none, fails, and the error names that path.
            var (exitCode, output) = Run("list");
            Assert.Equal(-1, exitCode);
            Assert.Contains(Path.Combine(AppContext.BaseDirectory, "none"), output);
        }

        [Fact]
        public void MissingGlobalConfigFolderFails()
        {
            // The global config folder is required: without it the program fails with -1.
            Directory.Delete("config", recursive: true);
            Assert.Equal(-1, Program.Main(new[] { "list" }));
        }
    }
}
