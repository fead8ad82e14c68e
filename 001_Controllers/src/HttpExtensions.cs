/*
 * Copies an HTTP request so it can be sent again, because a request message cannot be reused once
 * sent. The body is buffered into a memory stream and wrapped in new stream content. Properties
 * and headers are copied across, but any header whose name contains X-Authorization gets the
 * current ApiController.Token instead of its old value.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace QuataNex {
    public static class HttpExtensions {

        public static async Task<HttpRequestMessage> CloneAsync(this HttpRequestMessage request) {
            HttpRequestMessage clone = new HttpRequestMessage(request.Method, request.RequestUri) {
                Content = await CloneAsync(request.Content).ConfigureAwait(false),
                Version = request.Version
            };

            foreach (KeyValuePair<string, object> prop in request.Properties) {
                clone.Properties.Add(prop);
            }

            foreach (KeyValuePair<string, IEnumerable<string>> header in request.Headers) {
                if (header.Key.Contains("X-Authorization")) {
                    clone.Headers.TryAddWithoutValidation(header.Key, ApiController.Token);
                } else clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            return clone;
        }

        public static async Task<HttpContent> CloneAsync(this HttpContent content) {
            if (content == null) return null;

            // Buffering the whole body lets the copy be read independently. The position is reset
            // to 0 so the new content starts from the beginning.
            var ms = new System.IO.MemoryStream();
            await content.CopyToAsync(ms).ConfigureAwait(false);
            ms.Position = 0;

            var clone = new StreamContent(ms);
            foreach (KeyValuePair<string, IEnumerable<string>> header in content.Headers) {
                if (header.Key.Contains("X-Authorization")) {
                    clone.Headers.Add(header.Key, ApiController.Token);
                } else clone.Headers.Add(header.Key, header.Value);
            }

            return clone;
        }
    }
}
