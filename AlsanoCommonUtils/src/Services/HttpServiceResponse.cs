/*
 * Positional record bundling response, raw body, parsed object and curl text.
 */
using System.Net.Http;

namespace Alsano.CommonUtils.Services
{
    public record HttpServiceResponse<T>(HttpResponseMessage Msg, string ResponseBody, T ResponseObject, string curlRequest = null) { }
}
