/*
 * Reads an HTTP content body as a string, then deserializes it as JSON with System.Text.Json.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace System.Net.Http.Json
{
    public static class HttpContentJsonExtensions
    {
        public static async Task<T> ReadFromJsonAsync<T>(this HttpContent content, CancellationToken token = default)
        {
            string json = await content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<T>(json, JsonSerializerOptions.WebDefaults);
        }

        public static async Task<T> ReadFromJsonAsync<T>(this HttpContent content, JsonSerializerOptions options, CancellationToken token = default)
        {
            string json = await content.ReadAsStringAsync();
            // A null options argument falls back to JsonSerializerOptions.WebDefaults, the same
            // options the other overload uses.
            return JsonSerializer.Deserialize<T>(json, options ?? JsonSerializerOptions.WebDefaults);
        }
    }
}
