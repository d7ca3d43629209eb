/*
 * Exercises StorageClient end to end against a local storage server: authentication, uploads from
 * streams and files, image re-encoding, whole, ranged and to-disk downloads, signed URLs, deletion
 * and endpoint failover. Each test class instance owns a fresh server, a client on it and a temp
 * folder, and Dispose removes all three. BreaksOnceStream stands for a transfer that fails
 * partway. ClientOn with the same address listed twice gives the client a second endpoint to retry
 * on. Digests are checked against MD5 or SHA-1 hex computed locally from the same bytes.
 */
using System.Net;
using System.Security.Cryptography;
using OWSSDK;
using SkiaSharp;
using Xunit;

namespace PrilaNo.Tests
{
    public class StorageClientTests : IDisposable
    {
        private readonly TestStorage _storage = new TestStorage();
        private readonly StorageClient _client;
        /// <summary>
        /// Each instance gets its own temporary subdirectory, deleted recursively in Dispose
        /// together with anything the download tests saved into it.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("storage-tests").FullName;

        /// <summary>
        /// xUnit builds a new instance for every test, so no two tests share a server or stored
        /// objects.
        /// </summary>
        public StorageClientTests()
        {
            _client = _storage.Client();
        }

        public void Dispose()
        {
            _storage.Dispose();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Returns the same array so callers can compare later downloads against it, and hands back
        /// the key that ranged, to-file and URL downloads require.
        /// </summary>
        private byte[] Upload(string objectName, byte[] data, out string key)
        {
            key = _client.UploadFile(objectName, new MemoryStream(data), 0, null).Key;
            return data;
        }

        /// <summary>
        /// Loses the connection once, after its first bytes are written, as a transfer that breaks midway.
        /// </summary>
        private class BreaksOnceStream : MemoryStream
        {
            /// <summary>
            /// Starts false, flips on the first Write and never resets, so only one failure is ever
            /// raised.
            /// </summary>
            private bool _broken;

            public override void Write(byte[] buffer, int offset, int count)
            {
                if (_broken)
                {
                    base.Write(buffer, offset, count);
                    return;
                }
                _broken = true;
                // Up to 5 bytes stay in the stream before the throw, so a retry that only appended
                // would leave extra leading bytes and fail the equality checks.
                base.Write(buffer, offset, Math.Min(count, 5));
                throw new IOException("connection lost");
            }
        }

        /// <summary>
        /// A client that fails over across the given endpoints, in order.
        /// </summary>
        private static StorageClient ClientOn(params string[] addresses)
        {
            var endpoints = new ServiceEndPointCollection();
            foreach (var address in addresses)
                endpoints.Add(new ServiceEndPoint(address));
            // Uses the same credentials as TestStorage.Client, but with a collection of endpoints
            // instead of a single one.
            return new StorageClient("tests", "1.0", endpoints, "storage", "tests", TestStorage.AccessKey, TestStorage.SecretKey);
        }

        [Fact]
        public async Task AutenticarUsuario_returns_the_verified_key_and_refuses_a_wrong_secret()
        {
            Assert.Equal(TestStorage.AccessKey, (await _client.AutenticarUsuarioAsync()).AccessKey);

            // The server answers a signature made with the wrong secret with 403, surfaced as
            // ServiceException.StatusCode.
            var ex = Assert.Throws<ServiceException>(() => _storage.Client("wrong-secret").AutenticarUsuario());
            Assert.Equal(HttpStatusCode.Forbidden, ex.StatusCode);
        }

        [Fact]
        public void UploadFile_stream_stores_it_with_a_digest_per_scheme_and_refuses_an_empty_stream()
        {
            byte[] data = TestStorage.RandomBytes(300000);
            var progress = new List<TransferProgressEventArgs>();

            var response = _client.UploadFile("a.bin", new MemoryStream(data), 0, progress.Add);

            Assert.Equal("a.bin", response.ObjectName);
            Assert.False(string.IsNullOrEmpty(response.Key));
            Assert.Equal(TestStorage.MD5Hex(data), response.Hash);
            Assert.Equal(data.Length, progress.Last().Transferred);
            Assert.Equal(data.Length, progress.Last().Total);

            // Under the Talberia authorization scheme the returned hash is SHA-1 hex instead of
            // MD5 hex, as the next assertion expects.
            _client.Service.AuthorizationService = AuthorizationServicesEnum.Talberia;
            Assert.Equal(Convert.ToHexStringLower(SHA1.HashData(data)), _client.UploadFile("b.bin", new MemoryStream(data), 0, null).Hash);

            // A zero-length stream is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => _client.UploadFile("c.bin", new MemoryStream(), 0, null));
        }

        [Fact]
        public async Task UploadFile_path_reads_the_file_without_a_progress_callback()
        {
            byte[] data = TestStorage.RandomBytes(5000);
            string path = Path.Combine(_folder, "source.bin");
            File.WriteAllBytes(path, data);

            // The null passed as the last argument is the progress callback, so a file upload must
            // work without one.
            var response = await _client.UploadFileAsync("from-disk.bin", path, 0, null);

            Assert.Equal(TestStorage.MD5Hex(data), response.Hash);
        }

        [Fact]
        public void UploadFile_with_imageQuality_stores_the_image_reencoded_at_that_quality()
        {
            byte[] png;
            // Each pixel gets distinct channels: red x*5 reaches 235, green y*7 reaches 217, and
            // blue x*y wraps past 255 as a byte, e.g. 47*31=1457 gives 177. Varied pixels make the
            // two JPEG qualities produce different bytes.
            using (var bitmap = new SKBitmap(48, 32))
            {
                for (int x = 0; x < 48; x++)
                    for (int y = 0; y < 32; y++)
                        bitmap.SetPixel(x, y, new SKColor((byte)(x * 5), (byte)(y * 7), (byte)(x * y)));
                using (var encoded = bitmap.Encode(SKEncodedImageFormat.Png, 100))
                    png = encoded.ToArray();
            }
            string path = Path.Combine(_folder, "image.png");
            File.WriteAllBytes(path, png);

            // Both qualities write to the same object name, so the second upload replaces the
            // first.
            foreach (int quality in new[] { 30, 90 })
            {
                var response = _client.UploadFile("image.jpg", path, 0, quality, null);
                var stored = new MemoryStream();
                _client.Download("image.jpg", stored, 0, null);

                // The expected bytes are SkiaSharp's own JPEG encoding of the decoded PNG at that
                // quality, so the stored object must match that encoding byte for byte.
                using (var bitmap = SKBitmap.Decode(png))
                using (var expected = bitmap.Encode(SKEncodedImageFormat.Jpeg, quality))
                    Assert.Equal(expected.ToArray(), stored.ToArray());
                // The reported hash is of the stored JPEG bytes, not of the PNG file that was
                // read.
                Assert.Equal(TestStorage.MD5Hex(stored.ToArray()), response.Hash);
            }
        }

        [Fact]
        public void Download_writes_the_object_with_its_length_and_hashes()
        {
            byte[] data = Upload("d.bin", TestStorage.RandomBytes(200000), out _);
            var to = new MemoryStream();

            // The response carries the object's length plus both MD5 and SHA-1 hex, checked
            // against digests of the source bytes.
            var response = _client.Download("d.bin", to, 0, null);

            Assert.Equal(data, to.ToArray());
            Assert.Equal(data.Length, response.FileLength);
            Assert.Equal(TestStorage.MD5Hex(data), response.ContentMD5);
            Assert.Equal(Convert.ToHexStringLower(SHA1.HashData(data)), response.ContentHash);

            // A transfer that breaks midway is retried into the stream from where it began.
            var retried = new BreaksOnceStream();
            // Listing the same address twice gives the failed first attempt a second endpoint to
            // retry on.
            ClientOn(_storage.Address, _storage.Address).Download("d.bin", retried, 0, null);
            Assert.Equal(data, retried.ToArray());
        }

        [Fact]
        public void DownloadInfo_gives_length_and_hashes()
        {
            byte[] data = Upload("info.bin", TestStorage.RandomBytes(1000), out _);

            var response = _client.DownloadInfo("info.bin");

            Assert.Equal(data.Length, response.FileLength);
            Assert.Equal(TestStorage.MD5Hex(data), response.ContentMD5);
            Assert.Equal(Convert.ToHexStringLower(SHA1.HashData(data)), response.ContentHash);
        }

        [Fact]
        public void DownloadChunk_gives_the_inclusive_range_and_refuses_a_wrong_key()
        {
            byte[] data = Upload("chunk.bin", TestStorage.RandomBytes(100), out string key);
            var to = new MemoryStream();

            // The range is inclusive: 10 to 19 yields 10 bytes, data[10] through data[19].
            var response = _client.DownloadChunk("chunk.bin", key, to, 10, 19, 0, null);

            Assert.Equal(data.Skip(10).Take(10), to.ToArray());
            // FileLength is the size of the whole object (100), not the length of the range.
            Assert.Equal(100, response.FileLength);
            var retried = new BreaksOnceStream();
            ClientOn(_storage.Address, _storage.Address).DownloadChunk("chunk.bin", key, retried, 10, 19, 0, null);
            Assert.Equal(data.Skip(10).Take(10), retried.ToArray());
            // A key that does not match the object is refused with 403.
            var ex = Assert.Throws<ServiceException>(() => _client.DownloadChunk("chunk.bin", "wrong", new MemoryStream(), 0, 9, 0, null));
            Assert.Equal(HttpStatusCode.Forbidden, ex.StatusCode);
        }

        [Fact]
        public void DownloadFile_saves_checks_resumes_and_keeps_to_the_folder()
        {
            // Exactly one 10 MiB chunk: the loop must stop without asking past the end.
            byte[] data = Upload("big.bin", TestStorage.RandomBytes(10 * 1024 * 1024), out string key);
            string target = Path.Combine(_folder, "big.bin");

            // With false and the target already present, a later call saves under a different
            // name; with true the target name is reused.
            var response = _client.DownloadFile(_folder, "big.bin", key, false, 0, null);
            Assert.Equal(target, response.FileName);
            Assert.Equal(data, File.ReadAllBytes(target));
            Assert.Equal(data.Length, response.FileLength);

            // A temp file holding the first bytes is resumed; one holding wrong bytes fails the hash check and is dropped.
            string temp = Path.Combine(_folder, Talberia.Utils.HashUtil.CalculateMD5(System.Text.Encoding.UTF8.GetBytes("big.bin")));
            File.WriteAllBytes(temp, data.Take(4000).ToArray());
            string versioned = _client.DownloadFile(_folder, "big.bin", key, false, 0, null).FileName;
            Assert.NotEqual(target, versioned);
            Assert.Equal(data, File.ReadAllBytes(versioned));

            // 4000 zero bytes are the wrong content, so the resumed file fails its hash check; the
            // call throws and deletes the partial file, and the next call starts over.
            File.WriteAllBytes(temp, new byte[4000]);
            Assert.ThrowsAny<Exception>(() => _client.DownloadFile(_folder, "big.bin", key, true, 0, null));
            Assert.False(File.Exists(temp));
            Assert.Equal(target, _client.DownloadFile(_folder, "big.bin", key, true, 0, null).FileName);

            // An object name that resolves outside the given folder is refused with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => _client.DownloadFile(_folder, "../outside.bin", key, true, 0, null));
        }

        [Fact]
        public async Task GetDownloadUrl_is_downloaded_by_a_plain_get()
        {
            byte[] data = Upload("url.bin", TestStorage.RandomBytes(2000), out string key);

            using (var http = new HttpClient())
                Assert.Equal(data, await http.GetByteArrayAsync(_client.GetDownloadUrl("url.bin", key)));
        }

        [Fact]
        public async Task DeleteFile_removes_the_object()
        {
            Upload("gone.bin", TestStorage.RandomBytes(10), out _);

            await _client.DeleteFileAsync("gone.bin");

            // A deleted object answers 404 on download.
            var ex = Assert.Throws<ServiceException>(() => _client.Download("gone.bin", new MemoryStream(), 0, null));
            Assert.Equal(HttpStatusCode.NotFound, ex.StatusCode);
        }

        [Fact]
        public void A_call_moves_past_an_endpoint_that_is_down_and_ends_when_all_are()
        {
            // FreePort releases its listener before returning, so nothing listens on this port and
            // connecting to it fails.
            string down = "http://127.0.0.1:" + TestStorage.FreePort() + "/";
            var client = ClientOn(down, _storage.Address);

            // The first endpoint refuses the connection, and the call succeeds on the second.
            Assert.Equal(TestStorage.AccessKey, client.AutenticarUsuario().AccessKey);

            var stuck = ClientOn(down, down);
            // With every endpoint down, both an upload and an info call end in an exception; only
            // that some exception is thrown is checked.
            Assert.ThrowsAny<Exception>(() => stuck.UploadFile("x.bin", new MemoryStream(new byte[1]), 0, null));
            Assert.ThrowsAny<Exception>(() => stuck.DownloadInfo("x.bin"));
        }
    }
}
