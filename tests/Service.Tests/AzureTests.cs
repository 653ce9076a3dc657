/*
 * Drives the AzureReplicator routes of the running service host through ServiceFixture.Send, while
 * an Azure SDK client on the Azurite endpoint sets up blobs and checks what the service wrote.
 * Each test instance creates a container with a fresh random name and a temporary folder, and
 * Dispose removes both. Account, key, container and tier days travel as x-azure headers built by
 * Auth, except on the validation routes, which take a JSON body. Uploads and downloads answer 201
 * Created with a job id that WaitFor polls until the job ends. Refused requests answer 400 with an
 * errorCode, which ErrorCode reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Service.Tests
{
    /// <summary>
    /// AzureReplicator through the running host against Azurite (AzureBlobEndpoint, set by .ci/run). One container a test.
    /// </summary>
    [Collection("Service")]
    public class AzureTests : IDisposable
    {
        /// <summary>
        /// Route prefix put in front of every path sent to the service.
        /// </summary>
        private const string R = "AzureReplicator/";
        private const string Account = "devstoreaccount1";
        /// <summary>
        /// The test's own blob client and the headers sent to the service both use this account
        /// key.
        /// </summary>
        private const string Key = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
        /// <summary>
        /// Used wherever a test expects the service's wrong-credentials code, 107.
        /// </summary>
        private static readonly string WrongKey = Convert.ToBase64String(new byte[64]);
        /// <summary>
        /// Injected by xUnit as the fixture of the Service collection, so every test class in that
        /// collection shares one instance.
        /// </summary>
        private readonly ServiceFixture service;
        private readonly string dir = Path.Combine(Path.GetTempPath(), "azure-tests-" + Guid.NewGuid());
        private readonly BlobContainerClient container;

        public AzureTests(ServiceFixture service)
        {
            this.service = service;
            var endpoint = Environment.GetEnvironmentVariable("AzureBlobEndpoint");
            Assert.False(string.IsNullOrEmpty(endpoint), "AzureBlobEndpoint must point at Azurite (see .ci/run)");
            // "c" plus a 32-character lower-case hex Guid gives a 33-character name made only of
            // lower-case letters and digits, which fits the container naming rules.
            container = new BlobServiceClient(new Uri(endpoint), new StorageSharedKeyCredential(Account, Key)).GetBlobContainerClient("c" + Guid.NewGuid().ToString("N"));
            // Create throws if the container already exists, so a name clash would fail here
            // instead of mixing tests.
            container.Create();
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
            // Deleting the container also removes any blobs that the test or the service left in
            // it.
            container.DeleteIfExists();
        }

        [Fact]
        public void ValidateSettingsNamesMissingContainerAndWrongKey()
        {
            // 0 means valid; 108 is an unknown container; 107 is a wrong key or an account name
            // that the key does not belong to.
            Assert.Equal(0, Validate(Key, container.Name));
            Assert.Equal(108, Validate(Key, "no-such-container"));
            Assert.Equal(107, Validate(WrongKey, container.Name));
            Assert.Equal(107, Validate(Key, container.Name, "otheraccount"));
            // The heartbeat identifies this replicator with id 16.
            Assert.Equal(16, (int)Get("validation/heartbeat")["replicatorId"]);
        }

        [Fact]
        public void StandartAccessTierAnswersTheAccountTier()
        {
            // The probe reports the account's default tier, here Hot with id 1, and writes nothing
            // to the container.
            var tier = Tier(container.Name);
            Assert.Equal("Hot", (string)tier["standartBlobTierName"]);
            Assert.Equal(1, (int)tier["standartBlobTierId"]);
            Assert.Empty(container.GetBlobs());
        }

        [Fact]
        public void ContainerItemsListsTheContainer()
        {
            foreach (var name in new[] { "a1.txt", "a2.txt", "b1.txt" })
            {
                container.UploadBlob(name, BinaryData.FromString(name));
            }

            // With at most 10 keys and the prefix "a", only a1.txt and a2.txt are listed, and
            // b1.txt is left out.
            var items = ServiceFixture.Json(Items(Browse("10", "a")));
            Assert.Equal(new[] { "a1.txt", "a2.txt" }, items.Select(i => (string)i["keyName"]));
            // Each blob holds its own name as text, so a1.txt is 6 bytes long.
            Assert.Equal(6, (long)items[0]["size"]);
        }

        [Fact]
        public void UploadStagesAndCommitsBlocksAndDeleteRemovesTheBlobs()
        {
            // Larger than the shipped block size (AzurePartSizeMb 4): staged as three blocks, then committed.
            var files = NewFiles(9_500_000, 300_000, 6);
            var job = WaitFor("uploads/", Post("uploads", files));
            var id = (int)job["id"];
            Assert.Equal("Completed", (string)job["status"]);
            // Blobs are named by the bare file name, without its folder.
            Assert.All(files, f => Assert.Equal(File.ReadAllBytes(f), Blob(f)));
            // Only the large first file's committed block list is checked.
            Assert.Equal(3, container.GetBlockBlobClient(Path.GetFileName(files[0])).GetBlockList(BlockListTypes.Committed).Value.CommittedBlocks.Count());

            // The interval from 0 to id + 1 brackets the new job's id, so the listing must include
            // it.
            Assert.Contains(Get($"uploads?startInterval=0&stopInterval={id + 1}"), u => (int)u["id"] == id);
            Assert.Equal(id, (int)Get($"uploads/getUploadBySnapshot/{job["snapshotId"]}")["id"]);

            Assert.Equal(HttpStatusCode.OK, Delete($"uploads/{id}").StatusCode);
            // Once deleted, the job lookup is refused with errorCode 2, and all of the upload's
            // blobs are gone.
            Assert.Equal(2, (int)Get($"uploads/{id}")["errorCode"]);
            Assert.Empty(container.GetBlobs());
        }

        [Fact]
        public void SnapshotRoutesFindTheSnapshotAndDeleteRemovesTheBlobs()
        {
            var files = NewFiles(100, 200);
            var snapshotId = (int)WaitFor("uploads/", Post("uploads", files))["snapshotId"];

            Assert.Contains(Get($"snapshots?startInterval=0&stopInterval={snapshotId + 1}"), s => (int)s["id"] == snapshotId);
            var snapshot = Get($"snapshots/{snapshotId}");
            Assert.Equal(2, (int)snapshot["itemsCount"]);
            Assert.Equal("Committed", (string)snapshot["status"]);
            Assert.Equal(files.OrderBy(f => f), Get($"snapshots/{snapshotId}/items").Select(i => (string)i["path"]).OrderBy(p => p));
            // getByFilePath takes the full path escaped as one URL segment, while getByFileName
            // takes only the name.
            Assert.Equal(snapshotId, (int)Get("snapshots/getByFilePath/" + Uri.EscapeDataString(files[0]))["id"]);
            Assert.Equal(snapshotId, (int)Get("snapshots/getByFileName/" + Path.GetFileName(files[1]))["id"]);

            Assert.Equal(HttpStatusCode.OK, Delete($"snapshots/{snapshotId}").StatusCode);
            // A deleted snapshot is refused with errorCode 13, and its blobs were removed with it.
            Assert.Equal(13, (int)Get($"snapshots/{snapshotId}")["errorCode"]);
            Assert.Empty(container.GetBlobs());
        }

        [Fact]
        public void DownloadsBringTheSnapshotBackAndDeleteRemovesTheJob()
        {
            // Deleting the local copies forces the download to write both files back to their
            // original paths.
            var files = NewFiles(5_000_000, 10);
            var snapshotId = (int)WaitFor("uploads/", Post("uploads", files))["snapshotId"];
            var bytes = files.Select(File.ReadAllBytes).ToList();
            files.ForEach(File.Delete);

            var job = WaitFor("downloads/", Post("downloads", new { SnapshotId = snapshotId }));
            var id = (int)job["id"];
            // RestoreFromAzure marks a download that brought the data back, as opposed to
            // RequestedFromArchive further below.
            Assert.Equal("RestoreFromAzure", (string)job["progress"]["downloadProgressState"]);
            Assert.Equal(bytes, files.Select(File.ReadAllBytes));

            Assert.Contains(Get($"downloads?startInterval=0&stopInterval={id + 1}"), d => (int)d["id"] == id);
            // Single expects exactly one download job for this snapshot.
            Assert.Equal(id, (int)Get($"downloads/getDownloadsBySnapshot/{snapshotId}").Single()["id"]);
            Assert.Equal(HttpStatusCode.OK, Delete($"downloads/{id}").StatusCode);
            // A deleted download job is refused with errorCode 5.
            Assert.Equal(5, (int)Get($"downloads/{id}")["errorCode"]);
        }

        [Fact]
        public void RecoveryDownloadsTheBlobsAndWithoutDownloadsRecordsThem()
        {
            // The test uploads these blobs itself, so recovery must find them by the file names of
            // the requested paths.
            var paths = new[] { "r1.bin", "r2.bin", "local.txt" }.Select(n => Path.Combine(dir, n)).ToList();
            var bytes = new[] { new byte[4_500_000], new byte[] { 1, 2, 3 } };
            // A fixed seed makes the 4,500,000 bytes the same on every run.
            new Random(7).NextBytes(bytes[0]);
            container.UploadBlob("r1.bin", BinaryData.FromBytes(bytes[0]));
            container.UploadBlob("r2.bin", BinaryData.FromBytes(bytes[1]));

            // Only r1.bin and r2.bin are sent here; local.txt is used below.
            var job = WaitFor("downloads/", Post("recovery/downloads", paths.Take(2)));
            Assert.Equal("Completed", (string)job["status"]);
            Assert.Equal(bytes, paths.Take(2).Select(File.ReadAllBytes));

            File.WriteAllText(paths[2], "kept here and there");
            container.UploadBlob("local.txt", BinaryData.FromString("kept here and there"));
            // Recovery without downloads returns the snapshot in the response itself rather than
            // as a job, and records the local file that matches its blob.
            var snapshot = ServiceFixture.Json(Post("recovery/withoutdownloads", paths.Skip(2)));
            Assert.Equal("Committed", (string)snapshot["status"]);
            Assert.Equal(paths[2], (string)Get($"snapshots/{snapshot["id"]}/items").Single()["path"]);
        }

        [Fact]
        public void DaysSettingsOfMinusTwoPutBlobsInCoolOrArchiveAndDownloadRehydratesArchive()
        {
            // DaysFromHotToCool -2: committed straight to Cool, or to Archive when DaysFromCoolToArchive is -2 too.
            var cool = NewFiles(10);
            // Hot-to-cool -2 with cool-to-archive 5 commits the blob to Cool.
            WaitFor("uploads/", Post("uploads", cool, "-2", "5"));
            Assert.Equal(AccessTier.Cool, BlobTier(cool[0]));

            var archived = NewFiles(20);
            var bytes = File.ReadAllBytes(archived[0]);
            var snapshotId = (int)WaitFor("uploads/", Post("uploads", archived, "-2", "-2"))["snapshotId"];
            Assert.Equal(AccessTier.Archive, BlobTier(archived[0]));

            // An archived blob is first asked back to the account tier (Azurite moves it at once).
            File.Delete(archived[0]);
            // The first download only asks for rehydration: it ends without writing the file, and
            // the blob is back in Hot.
            var first = WaitFor("downloads/", Post("downloads", new { SnapshotId = snapshotId }));
            Assert.Equal("RequestedFromArchive", (string)first["progress"]["downloadProgressState"]);
            Assert.False(File.Exists(archived[0]));
            Assert.Equal(AccessTier.Hot, BlobTier(archived[0]));

            // A second download of the same snapshot then finds the blob readable and restores the
            // file.
            var second = WaitFor("downloads/", Post("downloads", new { SnapshotId = snapshotId }));
            Assert.Equal("RestoreFromAzure", (string)second["progress"]["downloadProgressState"]);
            Assert.Equal(bytes, File.ReadAllBytes(archived[0]));
        }

        [Fact]
        public void UploadErrorsCarryTheirCodes()
        {
            var file = NewFiles(10);
            // 108 is an unknown container, 107 a wrong key, and 1 a path with no file behind it.
            Assert.Equal(108, ErrorCode(Post("uploads", file, container: "no-such-container")));
            Assert.Equal(107, ErrorCode(Post("uploads", file, key: WrongKey)));
            Assert.Equal(1, ErrorCode(Post("uploads", new[] { Path.Combine(dir, "missing.bin") })));

            // A blob of the same name in Archive cannot be overwritten.
            container.UploadBlob(Path.GetFileName(file[0]), BinaryData.FromString("old"));
            container.GetBlobClient(Path.GetFileName(file[0])).SetAccessTier(AccessTier.Archive);
            // Here the same-name blob in Archive makes the upload fail with 450.
            Assert.Equal(450, ErrorCode(Post("uploads", file)));

            var other = NewFiles(10);
            WaitFor("uploads/", Post("uploads", other));
            // Files that an earlier upload already put in a snapshot are refused with 102.
            Assert.Equal(102, ErrorCode(Post("uploads", other)));
        }

        [Fact]
        public void DownloadRecoveryAndDeleteErrorsCarryTheirCodes()
        {
            Assert.Equal(105, ErrorCode(Post("downloads", new { SnapshotId = 999999 })));
            var local = NewFiles(10);
            container.UploadBlob(Path.GetFileName(local[0]), BinaryData.FromBytes(File.ReadAllBytes(local[0])));
            // The snapshot is made without a download, from a local file whose blob the test
            // uploaded itself.
            var snapshotId = (int)ServiceFixture.Json(Post("recovery/withoutdownloads", local))["id"];
            Assert.Equal(107, ErrorCode(Post("downloads", new { SnapshotId = snapshotId }, key: WrongKey)));

            // These paths now belong to a snapshot, so both recovery routes refuse them with 102.
            Assert.Equal(102, ErrorCode(Post("recovery/downloads", local)));
            Assert.Equal(102, ErrorCode(Post("recovery/withoutdownloads", local)));
            // 23 means the name has no blob in the container; 6 means that the new local files
            // have no blobs.
            Assert.Equal(23, ErrorCode(Post("recovery/downloads", new[] { Path.Combine(dir, "not-in-cloud.bin") })));
            Assert.Equal(6, ErrorCode(Post("recovery/withoutdownloads", NewFiles(5))));

            // Deleting unknown ids gives 3 for uploads, 7 for downloads and 19 for snapshots.
            Assert.Equal(3, ErrorCode(Delete("uploads/999999")));
            Assert.Equal(7, ErrorCode(Delete("downloads/999999")));
            Assert.Equal(19, ErrorCode(Delete("snapshots/999999")));
        }

        [Fact]
        public void BrowsingAndTierErrors()
        {
            // With only the Auth headers and no x-browse values, the listing is refused with 9.
            Assert.Equal(108, ErrorCode(Items(Browse("10", null, "no-such-container"))));
            Assert.Equal(107, ErrorCode(Items(Browse("10", null, key: WrongKey))));
            Assert.Equal(9, ErrorCode(Items(Auth(container.Name, Key))));

            // The tier probe reports Unknown (id 0) instead of failing.
            Assert.Equal(0, (int)Tier("no-such-container")["standartBlobTierId"]);
            // A wrong key also yields Unknown rather than an error.
            Assert.Equal("Unknown", (string)Tier(container.Name, WrongKey)["standartBlobTierName"]);
        }

        /// <summary>
        /// The tier days default to 30 and 90; Post passes other values through to choose a tier at
        /// upload.
        /// </summary>
        private (string, string)[] Auth(string containerName, string key, string hotToCool = "30", string coolToArchive = "90") => new[]
        {
            ("x-azure-accountname", Account), ("x-azure-accountkey", key), ("x-azure-containername", containerName),
            ("x-azure-daysfromhottocool", hotToCool), ("x-azure-daysfromcooltoarchive", coolToArchive)
        };

        /// <summary>
        /// Pairs whose value is null are dropped, so Browse("10", null) sends the five Auth headers
        /// plus only the max-keys header.
        /// </summary>
        private (string, string)[] Browse(string max, string prefix, string containerName = null, string key = Key) =>
            Auth(containerName ?? container.Name, key).Concat(new[] { ("x-browse-maxNumberOfKeysInResponse", max), ("x-browse-prefix", prefix) }.Where(h => h.Item2 != null)).ToArray();

        /// <summary>
        /// The container parameter hides the field of that name, which is why the default comes
        /// from this.container.
        /// </summary>
        private HttpResponseMessage Post(string path, object body, string hotToCool = "30", string coolToArchive = "90", string container = null, string key = Key) =>
            service.Send(HttpMethod.Post, R + path, body, Auth(container ?? this.container.Name, key, hotToCool, coolToArchive));

        /// <summary>
        /// Validation takes the settings as a JSON body rather than headers and returns
        /// validationCode from the reply.
        /// </summary>
        private int Validate(string key, string containerName, string account = Account) =>
            (int)ServiceFixture.Json(service.Send(HttpMethod.Post, R + "validation/validateSettings", new { AccountName = account, AccountKey = key, ContainerName = containerName }))["validationCode"];

        private JToken Tier(string containerName, string key = Key) =>
            ServiceFixture.Json(service.Send(HttpMethod.Post, R + "validation/standartAccessTier", new { AccountName = Account, AccountKey = key, ContainerName = containerName }));

        private HttpResponseMessage Items((string, string)[] headers) => service.Send(HttpMethod.Get, R + "container/items", null, headers);

        private JToken Get(string path) => ServiceFixture.Json(service.Send(HttpMethod.Get, R + path));

        private HttpResponseMessage Delete(string path) => service.Send(HttpMethod.Delete, R + path);

        /// <summary>
        /// Requires the refusal to be exactly 400 before reading errorCode.
        /// </summary>
        private static int ErrorCode(HttpResponseMessage response)
        {
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            return (int)ServiceFixture.Json(response)["errorCode"];
        }

        private byte[] Blob(string path) => container.GetBlobClient(Path.GetFileName(path)).DownloadContent().Value.Content.ToArray();

        private AccessTier? BlobTier(string path) => container.GetBlobClient(Path.GetFileName(path)).GetProperties().Value.AccessTier;

        // Random bytes; names unique in the container.
        private List<string> NewFiles(params int[] sizes)
        {
            var random = new Random();
            return sizes.Select(size =>
            {
                var path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".bin");
                var bytes = new byte[size];
                random.NextBytes(bytes);
                File.WriteAllBytes(path, bytes);
                return path;
            }).ToList();
        }

        /// <summary>
        /// Polls every 250 ms up to 240 times, about a minute. It returns once the status is
        /// Completed, Failed or Cancelled without checking which, so callers that need success
        /// assert the status themselves. The route must end with a slash, because the id is
        /// appended directly.
        /// </summary>
        private JToken WaitFor(string route, HttpResponseMessage created)
        {
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            var id = (int)ServiceFixture.Json(created)["id"];
            for (var i = 0; i < 240; i++)
            {
                var job = Get(route + id);
                if (new[] { "Completed", "Failed", "Cancelled" }.Contains((string)job["status"]))
                {
                    return job;
                }

                Thread.Sleep(250);
            }

            throw new TimeoutException($"{route}{id} did not end");
        }
    }
}
