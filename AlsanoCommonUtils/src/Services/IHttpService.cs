/*
 * Defines an asynchronous HTTP call contract that returns a typed HttpServiceResponse. Form
 * fields, body, headers, authorization, accept header, timeout, a CurlType flag and a retry count
 * are optional, and each defaults to none or zero.
 */
using System.Net.Http.Headers;

namespace Alsano.CommonUtils.Services;

public enum CurlType
{
    None,
    Active
}

public interface IHttpService
{
    public Task<HttpServiceResponse<T>> MakeHttpCall<T>(HttpMethod httpMethod, string apiUri, Dictionary<string, string>? postParams = null, StringContent? content = null, Dictionary<string, string>? headers = null, AuthenticationHeaderValue authorization = null, MediaTypeWithQualityHeaderValue acceptHeader = null, TimeSpan? timeout = null, CurlType curlType = CurlType.None, int retryCount = 0);

}
