/*
 * Caches one ReliableHttpClient per base address in a static dictionary and reuses it until it is
 * disposed. Get returns a live cached client or falls through to Create. Create builds a client
 * with gzip and deflate decompression, a JSON accept header and a three-second timeout, and it
 * replaces any stale entry. Dispose disposes every cached client and empties the cache.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;

namespace QuataNex {
    public class HttpFactory {
        private static Dictionary<string, ReliableHttpClient> Clients = new Dictionary<string, ReliableHttpClient>();

        public static ReliableHttpClient Get(string baseaddr) {
            if (Clients.ContainsKey(baseaddr) && Clients[baseaddr] != null && !Clients[baseaddr].WasDisposed) return Clients[baseaddr];
            return Create(baseaddr);
        }

        public static ReliableHttpClient Create(string baseaddr, HttpClientHandler _handler = null) {
            if (Clients.ContainsKey(baseaddr) && Clients[baseaddr] != null && !Clients[baseaddr].WasDisposed) return Clients[baseaddr];
            HttpClientHandler handler = _handler ?? new HttpClientHandler() {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
            };
            ReliableHttpClient ret = new ReliableHttpClient(handler);
            ret.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            ret.Timeout = TimeSpan.FromSeconds(3);
            if (!string.IsNullOrEmpty(baseaddr)) ret.BaseAddress = new Uri(baseaddr);

            // This is reached only when the existing entry is null or disposed. Removing it first
            // keeps Add from throwing on a duplicate key.
            if (Clients.ContainsKey(baseaddr)) {
                try {
                    if (!Clients[baseaddr].WasDisposed) Clients[baseaddr].Dispose();
                } catch (Exception) { }

                Clients.Remove(baseaddr);
            }
            Clients.Add(baseaddr, ret);
            return ret;
        }

        public static void Dispose() {
            foreach(var c in Clients.Values) {
                if (c != null) {
                    c.Dispose();
                }
            }
            Clients.Clear();
        }
    }
}
