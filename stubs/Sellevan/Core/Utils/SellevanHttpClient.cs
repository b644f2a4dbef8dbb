// Stand-in for the maker's core library (not available here): the HTTP client the licensing client is given.
namespace Sellevan.Core.Utils
{
    /// <summary>An HTTP client; the stand-in licensing client sends nothing, so it holds nothing.</summary>
    public class SellevanHttpClient
    {
    }
}
