// Stand-in for the maker's OWSSDK library, which no registry serves: only what src/ calls.
using System;
using System.Collections.ObjectModel;
using System.Net;
using OWSSDK.Data;

namespace OWSSDK
{
    /// <summary>
    /// How requests are signed. Talberia2 sends an MD5 content digest, Talberia a SHA-1 one.
    /// </summary>
    public enum AuthorizationServicesEnum
    {
        Talberia,
        Talberia2
    }

    /// <summary>
    /// One base address of the service.
    /// </summary>
    public class ServiceEndPoint
    {
        public Uri Address { get; }

        public ServiceEndPoint(string address)
        {
            Address = new Uri(address.EndsWith("/") ? address : address + "/");
        }
    }

    /// <summary>
    /// The endpoints a client may use, in the order they are tried.
    /// </summary>
    public class ServiceEndPointCollection : Collection<ServiceEndPoint>
    {
        private int _current;
        private int _start;

        /// <summary>
        /// Remembers the current endpoint as the one a round of retries started from.
        /// </summary>
        public void MarkStartEndPoint()
        {
            _start = _current;
        }

        public ServiceEndPoint GetServiceEndPoint()
        {
            return this[_current];
        }

        /// <summary>
        /// Moves on to the next endpoint; false once the round is back at the marked one.
        /// </summary>
        public bool MoveNextEndPoint()
        {
            _current = (_current + 1) % Count;
            return _current != _start;
        }
    }

    public class TransferProgressEventArgs : EventArgs
    {
        public long Transferred { get; }

        public long Total { get; }

        public TransferProgressEventArgs(long transferred, long total)
        {
            Transferred = transferred;
            Total = total;
        }
    }

    public class ServiceException : Exception
    {
        public HttpStatusCode StatusCode { get; }

        public Error Error { get; }

        public ServiceException(HttpStatusCode statusCode, Error error)
            : base(string.Format("{0} ({1}): {2}", statusCode, (int)statusCode, error == null ? null : error.Message))
        {
            StatusCode = statusCode;
            Error = error;
        }
    }

    /// <summary>
    /// Whether an endpoint answered, and why not.
    /// </summary>
    public class ServiceCheckResult
    {
        public bool Success { get; }

        public Exception Exception { get; }

        public ServiceCheckResult(bool success, Exception exception)
        {
            Success = success;
            Exception = exception;
        }
    }
}
