// Stand-in for the maker's data library (not available here): the licensing client's cache database.
using Sellevan.Core.Data.Sqlite.Mono;

namespace Sellevan.Core.Data
{
    /// <summary>The licence cache's database; nothing is opened.</summary>
    public class SqliteLicenceClientDbFactory
    {
        /// <summary>Holds the database it would open.</summary>
        public SqliteLicenceClientDbFactory(SqliteInstanceCreator creator)
        {
            Creator = creator;
        }

        /// <summary>The database it would open.</summary>
        public SqliteInstanceCreator Creator { get; }
    }
}
