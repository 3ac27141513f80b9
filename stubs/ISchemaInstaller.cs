// Stand-in for the declarations of the publishing data library, which can't be had: the schema installer that the
// commands drive, and what it reports.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Sitecore.Framework.Publishing.Data
{
    public interface ISchemaInstaller
    {
        Task<IEnumerable<SchemaInformation>> GetSchemaInformation();

        Task<int> GetLatestInstalledVersion();

        Task<int> GetLatestAvailableVersion();

        Task<IEnumerable<SchemaInstallResult>> Upgrade(int version);

        Task<IEnumerable<SchemaInstallResult>> Downgrade(int version);
    }

    /// <summary>
    /// One schema of one database.
    /// </summary>
    public record SchemaInformation(string Database, string Name, int InstalledVersion, int AvailableVersion);

    /// <summary>
    /// One step of one schema of a database, with the version before and after it; or, for a database that no step
    /// changed, its version as both.
    /// </summary>
    public record SchemaInstallResult(string Database, int FromVersion, int ToVersion);
}
