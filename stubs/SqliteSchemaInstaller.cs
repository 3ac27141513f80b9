// Stand-in for the publishing data library's schema installer, which can't be had: it installs numbered SQL scripts
// on SQLite databases. Its options name the databases (Databases: name = connection string) and the folder of the
// schemas under the program's folder (Scripts). A schema is a folder of scripts {version}.up.sql and
// {version}.down.sql; its available version is its highest script number. Each database records the installed
// version of each schema in its SchemaVersions table.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;

namespace Sitecore.Framework.Publishing.Data
{
    public class SqliteSchemaInstaller : ISchemaInstaller
    {
        private readonly IConfigurationSection _databases;
        private readonly string _scriptsFolder;

        public SqliteSchemaInstaller(IConfigurationSection options)
        {
            _databases = options.GetSection("Databases");
            _scriptsFolder = Path.Combine(AppContext.BaseDirectory, options["Scripts"]);
        }

        public Task<IEnumerable<SchemaInformation>> GetSchemaInformation()
        {
            return Task.FromResult(ForEachSchema((connection, database, schema, installed, available) =>
                new SchemaInformation(database, Path.GetFileName(schema), installed, available)));
        }

        public async Task<int> GetLatestInstalledVersion()
        {
            return (await GetSchemaInformation()).Max(x => x.InstalledVersion);
        }

        public async Task<int> GetLatestAvailableVersion()
        {
            return (await GetSchemaInformation()).Max(x => x.AvailableVersion);
        }

        /// <summary>
        /// Runs the upgrade scripts above the installed version up to the given one, or the schema's highest if lower.
        /// </summary>
        public Task<IEnumerable<SchemaInstallResult>> Upgrade(int version)
        {
            return Task.FromResult(WithUnchanged(ForEachSchema((connection, database, schema, installed, available) =>
            {
                var steps = new List<SchemaInstallResult>();
                for (var step = installed + 1; step <= Math.Min(version, available); step++)
                {
                    RunScript(connection, schema, $"{step}.up.sql", step);
                    steps.Add(new SchemaInstallResult(database, step - 1, step));
                }

                return steps;
            })));
        }

        /// <summary>
        /// Runs the downgrade scripts from the installed version down to just above the given one.
        /// </summary>
        public Task<IEnumerable<SchemaInstallResult>> Downgrade(int version)
        {
            return Task.FromResult(WithUnchanged(ForEachSchema((connection, database, schema, installed, available) =>
            {
                var steps = new List<SchemaInstallResult>();
                for (var step = installed; step > version; step--)
                {
                    RunScript(connection, schema, $"{step}.down.sql", step - 1);
                    steps.Add(new SchemaInstallResult(database, step, step - 1));
                }

                return steps;
            })));
        }

        /// <summary>
        /// Flattens the steps, and gives each database that no step changed one result from its version to the same.
        /// </summary>
        private IEnumerable<SchemaInstallResult> WithUnchanged(IEnumerable<List<SchemaInstallResult>> schemas)
        {
            var steps = schemas.SelectMany(x => x).ToList();
            return steps.Concat(GetSchemaInformation().Result
                .GroupBy(x => x.Database)
                .Where(x => steps.All(step => step.Database != x.Key))
                .Select(x => new SchemaInstallResult(x.Key, x.Max(y => y.InstalledVersion), x.Max(y => y.InstalledVersion))));
        }

        /// <summary>
        /// Calls the action for each database and schema, with the open database, the database's name, the schema's
        /// folder and its installed and available versions.
        /// </summary>
        private IEnumerable<T> ForEachSchema<T>(Func<SqliteConnection, string, string, int, int, T> action)
        {
            var results = new List<T>();
            foreach (var database in _databases.GetChildren())
            {
                using var connection = new SqliteConnection(database.Value);
                connection.Open();
                Command(connection, "CREATE TABLE IF NOT EXISTS SchemaVersions (Name TEXT PRIMARY KEY, Version INTEGER NOT NULL)").ExecuteNonQuery();

                foreach (var schema in Directory.GetDirectories(_scriptsFolder).OrderBy(x => x, StringComparer.Ordinal))
                {
                    var installed = Convert.ToInt32(Command(connection, "SELECT IFNULL(MAX(Version), 0) FROM SchemaVersions WHERE Name = $name", Path.GetFileName(schema)).ExecuteScalar());
                    var available = Directory.GetFiles(schema, "*.up.sql").Max(x => int.Parse(Path.GetFileName(x).Split('.')[0]));
                    results.Add(action(connection, database.Key, schema, installed, available));
                }
            }

            return results;
        }

        /// <summary>
        /// Runs one script and records the version it leaves, both or neither.
        /// </summary>
        private static void RunScript(SqliteConnection connection, string schema, string script, int version)
        {
            using var transaction = connection.BeginTransaction();
            Command(connection, File.ReadAllText(Path.Combine(schema, script))).ExecuteNonQuery();
            Command(connection, "INSERT OR REPLACE INTO SchemaVersions (Name, Version) VALUES ($name, $version)", Path.GetFileName(schema), version).ExecuteNonQuery();
            transaction.Commit();
        }

        private static SqliteCommand Command(SqliteConnection connection, string sql, string name = "", int version = 0)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            command.Parameters.AddWithValue("$name", name);
            command.Parameters.AddWithValue("$version", version);
            return command;
        }
    }
}
