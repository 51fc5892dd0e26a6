// Stand-in for the Abp.EntityFrameworkCore package (not served here): Abp.Data.ConnectionStringHelper,
// which the callers take from the ABP EF packages; turns a connection string name into the string.
using System.Configuration;

namespace Abp.Data
{
    public static class ConnectionStringHelper
    {
        /// <summary>
        /// The connection string named <paramref name="nameOrConnectionString"/> in the application's
        /// configuration file, or the argument itself when it is already a connection string or no
        /// such name is configured.
        /// </summary>
        public static string GetConnectionString(string nameOrConnectionString)
        {
            if (string.IsNullOrEmpty(nameOrConnectionString) || nameOrConnectionString.Contains('='))
            {
                return nameOrConnectionString;
            }

            var settings = ConfigurationManager.ConnectionStrings[nameOrConnectionString];
            return settings != null ? settings.ConnectionString : nameOrConnectionString;
        }
    }
}
