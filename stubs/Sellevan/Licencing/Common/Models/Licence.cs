// Stand-in for the maker's licensing models (not available here): a licence server's answer.
namespace Sellevan.Licencing.Common.Models
{
    /// <summary>A licence server's answer.</summary>
    public class Licence
    {
        /// <summary>The licence's status, e.g. "refused".</summary>
        public string Status { get; set; }
    }
}
