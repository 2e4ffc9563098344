/*
 * Describes one web call: target URL, HTTP method defaulting to POST, JSON body, UTC creation time
 * and retry count starting at zero.
 */
using System;

namespace LiveAgent
{
    public class WebCallItem
    {
        public string Url { get; set; } = string.Empty;
        public string Method { get; set; } = "POST";
        public string JsonBody { get; set; } = string.Empty;
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
        public int RetryCount { get; set; } = 0;
    }

}
