// Stand-in for the maker's CWS library (not available here): the JSend envelope every API reply is wrapped in.
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Sellevan.Cws
{
    /// <summary>The JSend status.</summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ApiStatus
    {
        /// <summary>"success".</summary>
        [EnumMember(Value = "success")]
        Success,

        /// <summary>"fail": the request was at fault.</summary>
        [EnumMember(Value = "fail")]
        Failed,

        /// <summary>"error": the server was at fault.</summary>
        [EnumMember(Value = "error")]
        InternalServerError
    }

    /// <summary>A JSend reply: {"status":…,"data":…}.</summary>
    public class JsendResponse
    {
        /// <summary>The outcome.</summary>
        [JsonProperty("status")]
        public ApiStatus Status { get; set; }

        /// <summary>The payload or the reason.</summary>
        [JsonProperty("data")]
        public object Data { get; set; }
    }
}
