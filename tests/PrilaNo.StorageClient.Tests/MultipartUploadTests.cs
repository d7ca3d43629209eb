/*
 * Tests multipart uploads against the local storage server. One test sends three parts out of
 * order and checks each part's hash and progress. It then checks the open-upload and part
 * listings, joins the parts, and compares the stored object with the source bytes. The other test
 * aborts an upload and checks that the upload and its parts are gone. Each test instance owns its
 * own server through TestStorage and disposes it.
 */
using OWSSDK;
using PrilaNo.Data;
using Xunit;

namespace PrilaNo.Tests
{
    public class MultipartUploadTests : IDisposable
    {
        private readonly TestStorage _storage = new TestStorage();

        public void Dispose()
        {
            _storage.Dispose();
        }

        [Fact]
        public async Task Parts_sent_out_of_order_are_listed_then_joined_in_order()
        {
            var client = _storage.Client();
            byte[] data = TestStorage.RandomBytes(250000);
            // Part n starts at offsets[n - 1], so parts 1 and 2 are 100000 bytes each and part 3
            // is the last 50000 bytes of 250000.
            int[] offsets = { 0, 100000, 200000 };
            var upload = client.InitializeMultipartUpload("multi.bin", TestStorage.MD5Hex(data));
            var progress = new List<TransferProgressEventArgs>();
            var items = new List<CompleteMultipartUploadItem>();

            // Sending part 3 first shows that part order on the server comes from part numbers,
            // not from arrival order.
            foreach (int number in new[] { 3, 1, 2 })
            {
                int offset = offsets[number - 1];
                // For part 3 this takes bytes 200000 to 249999, which ends exactly at data.Length.
                byte[] part = data.Skip(offset).Take(number == 3 ? 50000 : 100000).ToArray();
                // The offset and the whole-file length are passed so that progress is reported
                // against the full upload, not the single part.
                var sent = await client.UploadPartAsync("multi.bin", new MemoryStream(part), number, upload.UploadId, offset, data.Length, 0, progress.Add);
                Assert.Equal(TestStorage.MD5Hex(part), sent.Hash);
                // Progress is offset plus part length, not a running sum of bytes sent: 250000
                // after part 3 (sent first), then 100000 after part 1 and 200000 after part 2.
                Assert.Equal(offset + part.Length, progress.Last().Transferred);
                Assert.Equal(data.Length, progress.Last().Total);
                items.Add(new CompleteMultipartUploadItem { PartId = sent.PartId, PartNumber = number.ToString() });
            }

            // Only one open upload exists for the name, and its totals cover all three parts.
            var open = Assert.Single(client.ListMultipartUpload("multi.bin").Items);
            Assert.Equal(upload.UploadId, open.UploadId);
            Assert.Equal(3, open.PartsUploaded);
            Assert.Equal(data.Length, open.BytesUploaded);
            var parts = client.ListParts("multi.bin", upload.UploadId).Items;
            Assert.Equal(new[] { "1", "2", "3" }, parts.Select(part => part.PartNumber));
            // Ordering the string part numbers works here because all of them are single digits.
            Assert.Equal(items.OrderBy(item => item.PartNumber).Select(item => item.PartId), parts.Select(part => part.PartId));
            Assert.Equal(new long[] { 100000, 100000, 50000 }, parts.Select(part => part.BytesUploaded));

            // The items are passed in send order (3, 1, 2), and the joined object still comes out
            // in part-number order.
            var done = client.CompleteMultipartUpload("multi.bin", upload.UploadId, new CompleteMultipartUploadRequest { Items = items.ToArray() });

            Assert.Equal(TestStorage.MD5Hex(data), done.Hash);
            var stored = new MemoryStream();
            client.Download("multi.bin", stored, 0, null);
            Assert.Equal(data, stored.ToArray());
            // Once the upload is completed, the listing has null Items rather than an empty array.
            Assert.Null(client.ListMultipartUpload("multi.bin").Items);
        }

        [Fact]
        public void An_aborted_upload_is_no_longer_listed()
        {
            var client = _storage.Client();
            string uploadId = client.InitializeMultipartUpload("dropped.bin", null).UploadId;
            // One uploaded part makes the abort discard real data, not just an empty upload.
            client.UploadPart("dropped.bin", new MemoryStream(new byte[10]), 1, uploadId, 0, 10, 0, null);

            client.AbortMultipartUpload("dropped.bin", uploadId);

            Assert.Null(client.ListMultipartUpload("dropped.bin").Items);
            // Listing parts of an aborted upload is a 404 from the service, raised as
            // ServiceException.
            var ex = Assert.Throws<ServiceException>(() => client.ListParts("dropped.bin", uploadId));
            Assert.Equal(System.Net.HttpStatusCode.NotFound, ex.StatusCode);
        }
    }
}
