// Stand-in for the maker's OWSSDK library, which no registry serves: only what src/ calls.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace OWSSDK.Utils
{
    public static class UriUtil
    {
        /// <summary>
        /// Joins the non-empty parts into a query string without a leading '?'.
        /// </summary>
        public static string CreateRequestParameters(params string[] parts)
        {
            return string.Join("&", (parts ?? new string[0]).Where(part => !string.IsNullOrEmpty(part)));
        }

        /// <summary>
        /// string.Format with every value escaped for a query string.
        /// </summary>
        public static string Format(string format, params object[] args)
        {
            return string.Format(format, args.Select(arg => (object)Uri.EscapeDataString(Convert.ToString(arg, CultureInfo.InvariantCulture))).ToArray());
        }

        /// <summary>
        /// The object's address: endpoint/service/application/objectName?raw.
        /// </summary>
        public static Uri GetEndpointUri(ServiceEndPoint endPoint, string service, string application, string objectName, string raw, bool preventCache)
        {
            string path = string.Join("/", new[] { service, application }.Concat(objectName.Split('/')).Select(Uri.EscapeDataString));
            string query = preventCache ? CreateRequestParameters(raw, "_=" + DateTime.UtcNow.Ticks) : raw;
            return new Uri(endPoint.Address, string.IsNullOrEmpty(query) ? path : path + "?" + query);
        }
    }

    public static class StreamUtil
    {
        /// <summary>
        /// Copies from to its end into to, at most bytesPerSecond when that is above 0, reporting
        /// transferred plus the bytes copied so far against total.
        /// </summary>
        public static void WriteStreamToStream(Stream from, Stream to, long transferred, long total, long bytesPerSecond, Action<TransferProgressEventArgs> progress)
        {
            byte[] buffer = new byte[bytesPerSecond > 0 ? Math.Min(81920, bytesPerSecond) : 81920];
            long copied = 0;
            DateTime started = DateTime.UtcNow;
            int read;
            while ((read = from.Read(buffer, 0, buffer.Length)) > 0)
            {
                to.Write(buffer, 0, read);
                copied += read;
                if (progress != null)
                    progress(new TransferProgressEventArgs(transferred + copied, total));
                if (bytesPerSecond > 0)
                {
                    TimeSpan ahead = TimeSpan.FromSeconds((double)copied / bytesPerSecond) - (DateTime.UtcNow - started);
                    if (ahead > TimeSpan.Zero)
                        Thread.Sleep(ahead);
                }
            }
        }
    }
}
