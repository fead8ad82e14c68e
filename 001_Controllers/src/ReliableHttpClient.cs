/*
 * HttpClient that records its disposal in WasDisposed, so HttpFactory can detect a disposed cached
 * client and replace it.
 */
using System.Net.Http;

namespace QuataNex {
    public class ReliableHttpClient : HttpClient {
        public bool WasDisposed = false;

        public ReliableHttpClient() {
        }

        public ReliableHttpClient(HttpMessageHandler handler) : base(handler) {
        }

        protected override void Dispose(bool disposing) {
            WasDisposed = true;
            base.Dispose(disposing);
        }
    }
}
