/*
 * Exercises SimpleFileTransferReplicator through the shared service, with a local target folder in
 * place of a cloud. Each test instance gets its own root holding source and target folders, and
 * the constructor posts a disk mark for the target and keeps its guid. Auth sends the target path
 * and that guid as headers. Upload and WaitFor start a job and poll it until it leaves Created and
 * Running, and Code reads a numeric field from a JSON reply. MakeFile seeds its Random with the
 * file size, so files of equal size get equal contents.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Service.Tests
{
    /// <summary>
    /// SimpleFileTransferReplicator through the running service: the target is a marked temporary
    /// folder, the files come from another temporary folder.
    /// </summary>
    [Collection("Service")]
    public class SimpleFileTransferTests : IDisposable
    {
        /// <summary>
        /// Route prefix for every request; paths are appended to it, so it ends in a slash.
        /// </summary>
        private const string R = "SimpleFileTransferReplicator/";
        private readonly ServiceFixture service;
        private readonly string root = Path.Combine(Path.GetTempPath(), "sft-tests-" + Guid.NewGuid());
        private readonly string source;
        private readonly string target;
        private readonly string diskMark;

        public SimpleFileTransferTests(ServiceFixture service)
        {
            this.service = service;
            source = Directory.CreateDirectory(Path.Combine(root, "source")).FullName;
            target = Directory.CreateDirectory(Path.Combine(root, "target")).FullName;
            // Marking the target writes DiskMarkIdentifier.json into it. The returned guid is what
            // later requests send in x-sft-diskmarkguid.
            var mark = service.Send(HttpMethod.Post, R + "configuration/diskmark", new { FilePath = target, DiskMarkTxt = "Test disk" });
            Assert.Equal(HttpStatusCode.OK, mark.StatusCode);
            diskMark = (string)ServiceFixture.Json(mark)["diskMarkGuid"];
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        [Fact]
        public void ValidateSettingsGivesTheCodeOfEachField()
        {
            var good = ServiceFixture.Json(service.Send(HttpMethod.Post, R + "validation/validateSettings", new { FilePath = target }));
            Assert.Equal(0, (int)good["validationCode"]);
            Assert.Equal(diskMark, (string)good["diskMarkGuid"]);
            // The source folder exists but has no mark, which gives 560; a folder that does not
            // exist and an empty path both give 510.
            Assert.Equal(560, Code(service.Send(HttpMethod.Post, R + "validation/validateSettings", new { FilePath = source }), "validationCode"));
            Assert.Equal(510, Code(service.Send(HttpMethod.Post, R + "validation/validateSettings", new { FilePath = Path.Combine(root, "none") }), "validationCode"));
            Assert.Equal(510, Code(service.Send(HttpMethod.Post, R + "validation/validateSettings", new { FilePath = "" }), "validationCode"));
        }

        [Fact]
        public void DiskMarkIsWrittenToTheTargetAndReadBack()
        {
            Assert.True(File.Exists(Path.Combine(target, "DiskMarkIdentifier.json")));
            // This GET sends its folder in a JSON body, which Send allows for any method.
            var read = ServiceFixture.Json(service.Send(HttpMethod.Get, R + "configuration/diskmark", new { FilePath = target }));
            Assert.Equal(diskMark, (string)read["diskMarkGuid"]);
            Assert.Equal("Test disk", (string)read["diskMarkText"]);

            var changed = service.Send(HttpMethod.Post, R + "configuration/diskmarktext", new { FilePath = target, DiskMarkTxt = "Renamed" });
            Assert.Equal(HttpStatusCode.OK, changed.StatusCode);
            read = ServiceFixture.Json(service.Send(HttpMethod.Get, R + "configuration/diskmark", new { FilePath = target }));
            // Renaming changes the text and keeps the guid.
            Assert.Equal(("Renamed", diskMark), ((string)read["diskMarkText"], (string)read["diskMarkGuid"]));
        }

        [Fact]
        public void ContainerItemsListsTheTarget()
        {
            File.WriteAllBytes(Path.Combine(target, "listed.bin"), new byte[123]);
            // The entry is picked out by name, and its size must be the 123 bytes written.
            var items = ServiceFixture.Json(service.Send(HttpMethod.Get, R + "container/items", null, Auth(("x-browse-maxNumberOfKeysInResponse", "100"))));
            Assert.Equal(123, (long)items.Single(i => (string)i["keyName"] == "listed.bin")["size"]);
            // With the prefix "list", only listed.bin is expected.
            var byPrefix = ServiceFixture.Json(service.Send(HttpMethod.Get, R + "container/items", null, Auth(("x-browse-maxNumberOfKeysInResponse", "100"), ("x-browse-prefix", "list"))));
            Assert.Equal(new[] { "listed.bin" }, byPrefix.Select(i => (string)i["keyName"]));
        }

        [Fact]
        public void UploadCopiesTheFilesInParts()
        {
            // A 9,500,000-byte file, a 6-byte file and an empty file, so large, small and
            // zero-length copies are all checked.
            var files = new[] { MakeFile("big.bin", 9_500_000), MakeFile("small.txt", 6), MakeFile("empty.dat", 0) };
            var job = Upload(files);
            // Each copy in the target has the source file's name and identical bytes.
            Assert.All(files, f => Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(Path.Combine(target, Path.GetFileName(f)))));

            int id = (int)job["id"], snapshotId = (int)job["snapshotId"];
            // An interval whose start equals its stop returns just this job.
            var list = ServiceFixture.Json(service.Send(HttpMethod.Get, R + $"uploads?startInterval={id}&stopInterval={id}"));
            Assert.Equal(id, (int)list.Single()["id"]);
            Assert.Equal(id, (int)ServiceFixture.Json(service.Send(HttpMethod.Get, R + $"uploads/getUploadBySnapshot/{snapshotId}"))["id"]);
            // Listing uploads without an interval is refused with 103.
            Assert.Equal(103, Code(service.Send(HttpMethod.Get, R + "uploads")));
        }

        [Fact]
        public void DeleteUploadRemovesJobSnapshotAndTargetFiles()
        {
            var done = Upload(MakeFile("done.bin", 5000));
            // Deleting a finished upload answers processedCodeStr Ok, removes the copied file, and
            // leaves its snapshot lookup giving 13.
            Assert.Equal("Ok", (string)ServiceFixture.Json(service.Send(HttpMethod.Delete, R + $"uploads/{done["id"]}"))["processedCodeStr"]);
            Assert.False(File.Exists(Path.Combine(target, "done.bin")));
            Assert.Equal(13, Code(service.Send(HttpMethod.Get, R + $"snapshots/{done["snapshotId"]}")));

            // Deleted at once after starting: queued, running or done, the outcome is the same.
            var started = ServiceFixture.Json(service.Send(HttpMethod.Post, R + "uploads", new[] { MakeFile("started.bin", 64_000_000) }, Auth()));
            // The delete follows the POST without waiting, and its status is the only reply
            // checked. Afterwards the job lookup gives 2 and started.bin is not in the target.
            Assert.Equal(HttpStatusCode.OK, service.Send(HttpMethod.Delete, R + $"uploads/{started["id"]}").StatusCode);
            Assert.Equal(2, Code(service.Send(HttpMethod.Get, R + $"uploads/{started["id"]}")));
            Assert.False(File.Exists(Path.Combine(target, "started.bin")));
        }

        [Fact]
        public void SnapshotsAreFoundByIdPathAndNameAndDeletedWithTheirFiles()
        {
            var file = MakeFile("snap.bin", 2000);
            int id = (int)Upload(file)["snapshotId"];
            var snapshot = ServiceFixture.Json(service.Send(HttpMethod.Get, R + $"snapshots/{id}"));
            // A one-file upload makes a Committed snapshot with itemsCount 1.
            Assert.Equal(("Committed", 1), ((string)snapshot["status"], (int)snapshot["itemsCount"]));
            Assert.Equal(id, (int)ServiceFixture.Json(service.Send(HttpMethod.Get, R + $"snapshots?startInterval={id}&stopInterval={id}")).Single()["id"]);
            // The path is escaped because it contains directory separators.
            Assert.Equal(id, (int)ServiceFixture.Json(service.Send(HttpMethod.Get, R + "snapshots/getByFilePath/" + Uri.EscapeDataString(file)))["id"]);
            Assert.Equal(id, (int)ServiceFixture.Json(service.Send(HttpMethod.Get, R + "snapshots/getByFileName/snap.bin"))["id"]);

            Assert.Equal(HttpStatusCode.OK, service.Send(HttpMethod.Delete, R + $"snapshots/{id}").StatusCode);
            Assert.Equal(13, Code(service.Send(HttpMethod.Get, R + $"snapshots/{id}")));
            // Deleting the snapshot also removes its file from the target.
            Assert.False(File.Exists(Path.Combine(target, "snap.bin")));
        }

        [Fact]
        public void DownloadBringsTheFilesBackToTheirPaths()
        {
            var files = new[] { MakeFile("back1.bin", 9_000_000), MakeFile("back2.txt", 10) };
            var bytes = files.Select(File.ReadAllBytes).ToList();
            int snapshotId = (int)Upload(files)["snapshotId"];
            // The sources are removed, so the download has to recreate them at their original
            // paths.
            Array.ForEach(files, File.Delete);

            var created = service.Send(HttpMethod.Post, R + "downloads", new { SnapshotId = snapshotId }, Auth());
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            int id = (int)ServiceFixture.Json(created)["id"];
            // WaitFor also returns when it times out, so the status is checked here.
            Assert.Equal("Completed", (string)WaitFor("downloads/" + id)["status"]);
            Assert.Equal(bytes, files.Select(File.ReadAllBytes));

            Assert.Equal(id, (int)ServiceFixture.Json(service.Send(HttpMethod.Get, R + $"downloads?startInterval={id}&stopInterval={id}")).Single()["id"]);
            Assert.Equal(id, (int)ServiceFixture.Json(service.Send(HttpMethod.Get, R + $"downloads/getDownloadsBySnapshot/{snapshotId}")).Single()["id"]);
            Assert.Equal(HttpStatusCode.OK, service.Send(HttpMethod.Delete, R + $"downloads/{id}").StatusCode);
            // A deleted download gives 5 when looked up.
            Assert.Equal(5, Code(service.Send(HttpMethod.Get, R + $"downloads/{id}")));
        }

        [Fact]
        public void RecoveryTakesFilesFoundInTheTarget()
        {
            var content = Guid.NewGuid().ToByteArray();
            // The same 16 Guid bytes are placed straight in the target under two names, without
            // any upload.
            File.WriteAllBytes(Path.Combine(target, "found.bin"), content);
            File.WriteAllBytes(Path.Combine(target, "offline.bin"), content);

            // Recovery names a source path, and the file of that name found in the target is
            // copied back to it.
            var created = service.Send(HttpMethod.Post, R + "recovery/downloads", new[] { Path.Combine(source, "found.bin") }, Auth());
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            Assert.Equal("Completed", (string)WaitFor("downloads/" + ServiceFixture.Json(created)["id"])["status"]);
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(source, "found.bin")));

            // This route answers at once with a Committed one-item snapshot and leaves nothing at
            // the source path.
            var offline = ServiceFixture.Json(service.Send(HttpMethod.Post, R + "recovery/withoutdownloads", new[] { Path.Combine(source, "offline.bin") }, Auth()));
            Assert.Equal(("Committed", 1), ((string)offline["status"], (int)offline["itemsCount"]));
            Assert.False(File.Exists(Path.Combine(source, "offline.bin")));
            // A name present in neither folder gives 6.
            Assert.Equal(6, Code(service.Send(HttpMethod.Post, R + "recovery/withoutdownloads", new[] { Path.Combine(source, "absent.bin") }, Auth())));
        }

        [Fact]
        public void ConfigurationIsTakenForThisReplicator()
        {
            // A fresh key each run, so the read below cannot see a value from an earlier run.
            var key = "SftTest" + Guid.NewGuid().ToString("N");
            Assert.Equal(HttpStatusCode.OK, service.Send(HttpMethod.Post, R + "configuration", new[] { new { Key = key, Value = "on" } }).StatusCode);
            Assert.Equal("on", (string)ServiceFixture.Json(service.Send(HttpMethod.Get, R + "configurationParameters/" + key))["value"]);
            // An empty list is refused with 10.
            Assert.Equal(10, Code(service.Send(HttpMethod.Post, R + "configuration", new object[0])));
        }

        [Fact]
        public void ErrorPathsAreRefusedWithTheirCodes()
        {
            // Missing snapshot id.
            Assert.Equal(105, Code(service.Send(HttpMethod.Post, R + "downloads", new { SnapshotId = 999999 }, Auth())));
            // For the unknown id 999999: reading the snapshot gives 13, deleting it 19, finding
            // its upload 2, and finding its downloads 5.
            Assert.Equal(13, Code(service.Send(HttpMethod.Get, R + "snapshots/999999")));
            Assert.Equal(19, Code(service.Send(HttpMethod.Delete, R + "snapshots/999999")));
            Assert.Equal(2, Code(service.Send(HttpMethod.Get, R + "uploads/getUploadBySnapshot/999999")));
            Assert.Equal(5, Code(service.Send(HttpMethod.Get, R + "downloads/getDownloadsBySnapshot/999999")));

            // A file already replicated.
            var file = MakeFile("once.bin", 100);
            int snapshotId = (int)Upload(file)["snapshotId"];
            // Once a path is uploaded, uploads and both recovery routes refuse it with 102.
            Assert.Equal(102, Code(service.Send(HttpMethod.Post, R + "uploads", new[] { file }, Auth())));
            Assert.Equal(102, Code(service.Send(HttpMethod.Post, R + "recovery/downloads", new[] { file }, Auth())));
            Assert.Equal(102, Code(service.Send(HttpMethod.Post, R + "recovery/withoutdownloads", new[] { file }, Auth())));

            // A wrong disk mark: no job is made, nothing is written.
            var wrong = ("x-sft-diskmarkguid", Guid.NewGuid().ToString());
            // Headers set by hand: the right target path with a random guid instead of the mark's.
            var upload = service.Send(HttpMethod.Post, R + "uploads", new[] { MakeFile("other.bin", 100) }, ("x-sft-filestoragepath", target), wrong);
            Assert.Equal(HttpStatusCode.BadRequest, upload.StatusCode);
            Assert.Contains("Incorrect disk mark", (string)ServiceFixture.Json(upload)["error"]);
            Assert.False(File.Exists(Path.Combine(target, "other.bin")));
            // A download with the wrong mark gives 23.
            Assert.Equal(23, Code(service.Send(HttpMethod.Post, R + "downloads", new { SnapshotId = snapshotId }, ("x-sft-filestoragepath", target), wrong)));
            // Marking the already marked target again gives 520, and reading a mark from the
            // unmarked source gives 521. The next line checks that the target's guid is unchanged.
            Assert.Equal(520, Code(service.Send(HttpMethod.Post, R + "configuration/diskmark", new { FilePath = target, DiskMarkTxt = "again" })));
            Assert.Equal(521, Code(service.Send(HttpMethod.Get, R + "configuration/diskmark", new { FilePath = source })));
            Assert.Equal(diskMark, (string)ServiceFixture.Json(service.Send(HttpMethod.Get, R + "configuration/diskmark", new { FilePath = target }))["diskMarkGuid"]);
        }

        private (string Name, string Value)[] Auth(params (string Name, string Value)[] more)
        {
            // The target path and the mark's guid come first, and any extra headers follow them.
            return new[] { ("x-sft-filestoragepath", target), ("x-sft-diskmarkguid", diskMark) }.Concat(more).ToArray();
        }

        private string MakeFile(string name, int size)
        {
            var bytes = new byte[size];
            // Seeded by size, so two files of the same size get the same bytes.
            new Random(size).NextBytes(bytes);
            var path = Path.Combine(source, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// Posts the upload and waits for the job to end.
        /// </summary>
        private JToken Upload(params string[] files)
        {
            // The list of paths is sent as the JSON body.
            var created = service.Send(HttpMethod.Post, R + "uploads", files, Auth());
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            var job = WaitFor("uploads/" + ServiceFixture.Json(created)["id"]);
            Assert.Equal("Completed", (string)job["status"]);
            return job;
        }

        /// <summary>
        /// Polls the job once a second, up to a minute, until it leaves Created and Running.
        /// </summary>
        private JToken WaitFor(string path)
        {
            // At i == 60, the 61st reading is returned without another sleep, even when the job is
            // still running; callers then fail on their status check.
            for (var i = 0; ; i++)
            {
                var job = ServiceFixture.Json(service.Send(HttpMethod.Get, R + path));
                if (i == 60 || !new[] { "Created", "Running" }.Contains((string)job["status"]))
                {
                    return job;
                }

                Thread.Sleep(1000);
            }
        }

        private static int Code(HttpResponseMessage response, string name = "errorCode")
        {
            // Reads the named field without checking the HTTP status. The default is errorCode,
            // and validateSettings replies are read by validationCode.
            return (int)ServiceFixture.Json(response)[name];
        }
    }
}
