// Stand-in for the maker's CWS library (not available here): the request and response a route handler gets.
using System.Collections.Specialized;

namespace Sellevan.Cws.Interfaces
{
    /// <summary>An HTTP request to a CWS route.</summary>
    public interface IHttpCwsRequest
    {
        /// <summary>The verb, e.g. "GET".</summary>
        string HttpMethod { get; }

        /// <summary>The parsed query string.</summary>
        NameValueCollection QueryString { get; }

        /// <summary>The body as text.</summary>
        string GetContents();
    }

    /// <summary>The response to a CWS request.</summary>
    public interface IHttpCwsResponse
    {
        /// <summary>Sets the HTTP status.</summary>
        void SetStatusCode(int statusCode);

        /// <summary>Sets the content type.</summary>
        void SetContentType(string contentType);

        /// <summary>Sets the body.</summary>
        void SetContent(string content);
    }
}
