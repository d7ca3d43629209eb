/*
 * Starts a StorageServer on a loopback port chosen by FreePort, with a fixed access key and
 * secret, and builds StorageClient instances pointed at its address. Each test owns one instance
 * and disposes it to stop the server. The static helpers supply random payloads and lowercase MD5
 * hex, in the form the tests compare against returned hashes.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using OWSSDK;
using PrilaNo.Stubs;

namespace PrilaNo.Tests
{
    /// <summary>
    /// The storage stand-in on a free loopback port, and clients built as a caller builds them.
    /// </summary>
    public sealed class TestStorage : IDisposable
    {
        public const string AccessKey = "test-access";
        public const string SecretKey = "test-secret";

        public readonly string Address;
        private readonly StorageServer _server;

        public TestStorage()
        {
            int port = FreePort();
            // The trailing slash forms the base address that clients and ClientOn endpoints are
            // built from.
            Address = "http://127.0.0.1:" + port + "/";
            _server = new StorageServer(port, AccessKey, SecretKey);
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the operating system pick an unused port; stopping the
            // listener then releases that port for the caller.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public StorageClient Client(string secretKey = SecretKey)
        {
            // The default secret matches the server's, so omitting it gives an accepted client;
            // passing any other secret gives one the server answers with 403.
            return new StorageClient("tests", "1.0", new ServiceEndPoint(Address), "storage", "tests", AccessKey, secretKey);
        }

        public static byte[] RandomBytes(int length)
        {
            return RandomNumberGenerator.GetBytes(length);
        }

        public static string MD5Hex(byte[] data) => Convert.ToHexStringLower(MD5.HashData(data));

        public void Dispose()
        {
            _server.Dispose();
        }
    }
}
