// Uploads a file with StorageClient, downloads it into a folder and prints what came back.
using System;
using System.IO;
using OWSSDK;
using PrilaNo;

// Any argument count other than four prints the usage and ends the program with exit code 2, since
// a top-level return value becomes the process exit code.
if (args.Length != 4)
{
    Console.Error.WriteLine("usage: UploadDownload <endpoint> <accessKey> <secretKey> <file>");
    return 2;
}

var client = new StorageClient("UploadDownload", "1.0", new ServiceEndPoint(args[0]), "storage", "example", args[1], args[2]);
// The object takes the file's name without its folder, so "/tmp/a/photo.jpg" is stored as
// "photo.jpg".
string objectName = Path.GetFileName(args[3]);

var uploaded = client.UploadFile(objectName, args[3], 0, null);
Console.WriteLine("uploaded {0}: key {1}, hash {2}", uploaded.ObjectName, uploaded.Key, uploaded.Hash);

string folder = Path.Combine(Path.GetTempPath(), "storage-example");
// The download asks for the same name together with the key from the upload's answer.
var downloaded = client.DownloadFile(folder, objectName, uploaded.Key, true, 0, null);
Console.WriteLine("downloaded {0}: {1} bytes, hash {2}{3}", downloaded.FileName, downloaded.FileLength, downloaded.ContentMD5, downloaded.ContentHash);
return 0;
