// Stand-in for the maker's data library (not available here): where a SQLite database file would be.
namespace Sellevan.Core.Data.Sqlite.Mono
{
    /// <summary>Names a SQLite database file; nothing is opened.</summary>
    public class SqliteInstanceCreator
    {
        /// <summary>Holds the file's path.</summary>
        public SqliteInstanceCreator(string path)
        {
            Path = path;
        }

        /// <summary>The database file's path.</summary>
        public string Path { get; }
    }
}
