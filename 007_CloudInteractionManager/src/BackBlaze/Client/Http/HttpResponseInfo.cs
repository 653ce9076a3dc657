/*
 * Status summary serialized to JSON with lowercase message, status and code names, used as error
 * text when a streamed response fails.
 */
using Newtonsoft.Json;

namespace CloudInteractionManager.BackBlaze.Client.Http
{
    public class HttpResponseInfo
    {
        [JsonProperty(PropertyName = "message")]
        public string Message { get; set; }
        [JsonProperty(PropertyName = "status")]
        public int Status { get; set; }
        [JsonProperty(PropertyName = "code")]
        public string Code { get; set; }
    }
}
