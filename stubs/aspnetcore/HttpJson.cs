// Stands in for ASP.NET Core 8's JSON helpers on the request and response
// (Microsoft.AspNetCore.Http.HttpRequestJsonExtensions / HttpResponseJsonExtensions), which Kestrel
// 2.3's packages lack: the overloads LocalApi calls, over System.Text.Json with the same defaults
// (JsonSerializerDefaults.Web, "application/json; charset=utf-8", a JSON content type required).
using System.Text.Json;
using Microsoft.Net.Http.Headers;

namespace Microsoft.AspNetCore.Http
{
    public static class HttpResponseJsonExtensions
    {
        private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
        public static Task WriteAsJsonAsync<TValue>(this HttpResponse response, TValue value, CancellationToken cancellationToken = default) => response.WriteAsJsonAsync(value, null, cancellationToken);
        public static Task WriteAsJsonAsync<TValue>(this HttpResponse response, TValue value, JsonSerializerOptions? options, CancellationToken cancellationToken = default)
        {
            response.ContentType = "application/json; charset=utf-8";
            return JsonSerializer.SerializeAsync(response.Body, value, options ?? Web, cancellationToken == default ? response.HttpContext.RequestAborted : cancellationToken);
        }
    }

    public static class HttpRequestJsonExtensions
    {
        public static async ValueTask<TValue?> ReadFromJsonAsync<TValue>(this HttpRequest request, JsonSerializerOptions? options, CancellationToken cancellationToken = default)
        {
            // Like ASP.NET Core, a body that is not declared as JSON is not read.
            if (!MediaTypeHeaderValue.TryParse(request.ContentType, out var type) || !(type.MediaType.Equals("application/json", StringComparison.OrdinalIgnoreCase) || type.Suffix.Equals("json", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException($"Unable to read the request as JSON because the request content type '{request.ContentType}' is not a known JSON content type.");
            return await JsonSerializer.DeserializeAsync<TValue>(request.Body, options ?? new JsonSerializerOptions(JsonSerializerDefaults.Web), cancellationToken == default ? request.HttpContext.RequestAborted : cancellationToken);
        }
    }
}
