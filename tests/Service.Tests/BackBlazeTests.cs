using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Common;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Service.Tests
{
    /// <summary>
    /// BackBlazeReplicator through the running host against the B2 stand-in (stubs/b2server), which
    /// .ci/run starts with buckets test-bucket and rules-bucket; its address is BackBlazeAuthorizeUrl.
    /// </summary>
    [Collection("Service")]
    public class BackBlazeTests : IDisposable
    {
        private const string R = "BackBlazeReplicator/";
        /// <summary>
        /// Falls back to a fixed id when B2_KEY_ID is unset; the same value serves as accountId for
        /// b2_list_buckets.
        /// </summary>
        private static readonly string KeyId = Environment.GetEnvironmentVariable("B2_KEY_ID") ?? "test-key-id";
        private static readonly string AppKey = Environment.GetEnvironmentVariable("B2_APPLICATION_KEY") ?? "test-application-key";
        private static readonly HttpClient B2 = new HttpClient();
        private readonly ServiceFixture service;
        private readonly string dir = Path.Combine(Path.GetTempPath(), "b2-tests-" + Guid.NewGuid());

        public BackBlazeTests(ServiceFixture service)
        {
            this.service = service;
            // Without this variable, every test fails here in the constructor.
            Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("BackBlazeAuthorizeUrl")), "BackBlazeAuthorizeUrl must point at stubs/b2server (see .ci/run)");
            Directory.CreateDirectory(dir);
        }

        public void Dispose() => Directory.Delete(dir, true);

        [Fact]
        public void ValidateSettingsChecksKeyCapabilitiesAndBucket()
        {
            // The key's capabilities decide the expected codes: a key lacking readFiles or
            // listFiles validates as 310, whether or not the bucket exists.
            var capabilities = Authorize()["allowed"]["capabilities"].Select(c => (string)c).ToList();
            var writeOnly = !capabilities.Contains("readFiles") || !capabilities.Contains("listFiles");
            Assert.Equal(writeOnly ? 310 : 0, Validate(AppKey, "test-bucket"));
            Assert.Equal((int)CloudReplicatorValidationAndErrorCodes.InvalidCredentials, Validate("wrong-key", "test-bucket"));
            Assert.Equal(writeOnly ? 310 : 108, Validate(AppKey, "no-such-bucket"));
            // An empty bucket name gives 108, whatever the capabilities.
            Assert.Equal(108, Validate(AppKey, ""));

            var heartbeat = Get("validation/heartbeat");
            // The heartbeat identifies this replicator with id 4.
            Assert.Equal(4, (int)heartbeat["replicatorId"]);
        }

        [Fact]
        public void BucketLifeCycleRuleIsWrittenToTheBucket()
        {
            // The Guid makes the rule's prefix differ on every run.
            var prefix = "logs-" + Guid.NewGuid() + "/";
            var response = Post("configuration/bucketLifeCycleRule",
                new { DaysFromHidingToDeleting = 3, DaysFromUploadingToHiding = 7, FileNamePrefix = prefix }, Auth("rules-bucket"));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);

            var bucket = StandIn("b2_list_buckets", new { accountId = KeyId })["buckets"].Single(b => (string)b["bucketName"] == "rules-bucket");
            // Assert.Single expects the bucket to hold only this rule afterwards, although other
            // tests also write rules to rules-bucket.
            var rule = Assert.Single(bucket["lifecycleRules"]);
            Assert.Equal(prefix, (string)rule["fileNamePrefix"]);
            Assert.Equal(3, (int)rule["daysFromHidingToDeleting"]);
            Assert.Equal(7, (int)rule["daysFromUploadingToHiding"]);
            // Once a bucket has lifecycle rules, validating it reports BucketContainsRules.
            Assert.Equal((int)CloudReplicatorValidationAndErrorCodes.BucketContainsRules, Validate(AppKey, "rules-bucket"));
        }

        [Fact]
        public void ContainerItemsListsTheBucket()
        {
            var files = NewFiles(dir, 10, 20);
            WaitFor("uploads", Upload(files));
            var name = Path.GetFileName(files[0]);

            var items = ServiceFixture.Json(service.Send(HttpMethod.Get, R + "container/items", null,
                Auth().Concat(new[] { ("x-browse-maxNumberOfKeysInResponse", "10"), ("x-browse-prefix", name) }).ToArray()));
            var item = Assert.Single(items);
            // Listed paths start with the bucket name, as in test-bucket/name.
            Assert.Equal("test-bucket/" + name, (string)item["filePath"]);
            Assert.Equal(10, (long)item["size"]);
        }

        [Fact]
        public void UploadSendsSmallAndLargeFilesAndDeleteRemovesThem()
        {
            // Larger than the shipped part size (BackBlazePartSizeMb 5): sent as a large file in two parts.
            var files = NewFiles(dir, 6_000_000, 1000, 0);
            var job = WaitFor("uploads", Upload(files));
            var id = (int)job["id"];
            Assert.Equal("Completed", (string)job["status"]);
            Assert.All(files, f => Assert.Equal(File.ReadAllBytes(f), StandInBytes(Path.GetFileName(f))));

            Assert.Contains(Get($"uploads?startInterval=0&stopInterval={id + 1}"), u => (int)u["id"] == id);
            Assert.Equal(id, (int)Get($"uploads/getUploadBySnapshot/{job["snapshotId"]}")["id"]);

            Assert.Equal(HttpStatusCode.OK, service.Send(HttpMethod.Delete, R + $"uploads/{id}").StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, service.Send(HttpMethod.Get, R + $"uploads/{id}").StatusCode);
            // No name starting with the file's name is left in the bucket.
            Assert.All(files, f => Assert.Empty(StandInNames(Path.GetFileName(f))));
        }

        [Fact]
        public void SnapshotRoutesFindAndDeleteTheSnapshot()
        {
            var files = NewFiles(dir, 100, 200);
            var snapshotId = (int)WaitFor("uploads", Upload(files))["snapshotId"];

            Assert.Contains(Get($"snapshots?startInterval=0&stopInterval={snapshotId + 1}"), s => (int)s["id"] == snapshotId);
            var snapshot = Get($"snapshots/{snapshotId}");
            Assert.Equal(2, (int)snapshot["itemsCount"]);
            // Both means the files are present locally and in the bucket.
            Assert.Equal("Both", (string)snapshot["location"]);
            Assert.Equal(files.OrderBy(f => f), Get($"snapshots/{snapshotId}/items").Select(i => (string)i["path"]).OrderBy(p => p));
            Assert.Equal(snapshotId, (int)Get("snapshots/getByFilePath/" + Uri.EscapeDataString(files[0]))["id"]);
            Assert.Equal(snapshotId, (int)Get("snapshots/getByFileName/" + Path.GetFileName(files[1]))["id"]);

            Assert.Equal(HttpStatusCode.OK, service.Send(HttpMethod.Delete, R + $"snapshots/{snapshotId}").StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, service.Send(HttpMethod.Get, R + $"snapshots/{snapshotId}").StatusCode);
            Assert.All(files, f => Assert.Empty(StandInNames(Path.GetFileName(f))));
        }

        [Fact]
        public void DownloadsAndRecoveryBringTheFilesBack()
        {
            var files = NewFiles(dir, 6_000_000, 300);
            var contents = files.Select(File.ReadAllBytes).ToList();
            var snapshotId = (int)WaitFor("uploads", Upload(files))["snapshotId"];
            // Deleting the local copies forces the download to write them back to the same paths.
            files.ForEach(File.Delete);

            var download = WaitFor("downloads", Post("downloads", new { SnapshotId = snapshotId }, Auth()));
            var id = (int)download["id"];
            Assert.Equal("Completed", (string)download["status"]);
            Assert.Equal(contents, files.Select(File.ReadAllBytes));

            // Recovery writes into a new folder under the same file names, which the service looks
            // up in the bucket by name.
            var recovered = files.Select(f => Path.Combine(dir, "recovered", Path.GetFileName(f))).ToList();
            Directory.CreateDirectory(Path.Combine(dir, "recovered"));
            Assert.Equal("Completed", (string)WaitFor("downloads", Post("recovery/downloads", recovered, Auth()))["status"]);
            Assert.Equal(contents, recovered.Select(File.ReadAllBytes));

            // The offline folder is never created. Recovery without downloads records the file as
            // held only in the cloud and writes nothing.
            var offline = new[] { Path.Combine(dir, "offline", Path.GetFileName(files[1])) };
            var snapshot = ServiceFixture.Json(Post("recovery/withoutdownloads", offline, Auth()));
            Assert.Equal("Cloud", (string)snapshot["location"]);
            Assert.Equal(1, (int)snapshot["itemsCount"]);
            Assert.False(File.Exists(offline[0]));

            Assert.Contains(Get($"downloads?startInterval=0&stopInterval={id + 1}"), d => (int)d["id"] == id);
            // Single expects only the first download under this snapshot; the recovery job is not
            // listed there.
            Assert.Equal(id, (int)Get($"downloads/getDownloadsBySnapshot/{snapshotId}").Single()["id"]);
            Assert.Equal(HttpStatusCode.OK, service.Send(HttpMethod.Delete, R + $"downloads/{id}").StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, service.Send(HttpMethod.Get, R + $"downloads/{id}").StatusCode);
        }

        [Fact]
        public void RefusedRequestsGiveTheirErrorCodes()
        {
            var file = NewFiles(dir, 10)[0];
            var wrongKey = Auth();
            // Auth returns an array, so indexing yields the stored tuple itself, and the
            // application key in the second pair can be replaced in place while the other headers
            // stay valid.
            wrongKey[1].Item2 = "wrong-key";
            var rule = new { DaysFromHidingToDeleting = 1, DaysFromUploadingToHiding = 1, FileNamePrefix = "refused/" };
            // This rule on rules-bucket makes the upload to that bucket below fail with 109.
            Assert.Equal(HttpStatusCode.OK, Post("configuration/bucketLifeCycleRule", rule, Auth("rules-bucket")).StatusCode);

            // Uploads: key, bucket, bucket with rules, missing file, item already in a snapshot.
            Assert.Equal(107, ErrorCode(Post("uploads", new[] { file }, wrongKey)));
            Assert.Equal(108, ErrorCode(Post("uploads", new[] { file }, Auth("no-such-bucket"))));
            Assert.Equal(109, ErrorCode(Post("uploads", new[] { file }, Auth("rules-bucket"))));
            // A path with no file behind it gives 1.
            Assert.Equal(1, ErrorCode(Post("uploads", new[] { file + ".missing" }, Auth())));
            // Uploading the file once here makes the next upload of it fail with 102.
            WaitFor("uploads", Upload(new List<string> { file }));
            Assert.Equal(102, ErrorCode(Post("uploads", new[] { file }, Auth())));

            // Lifecycle rule: days must be positive, only this replicator, credentials checked.
            Assert.Equal(12, ErrorCode(Post("configuration/bucketLifeCycleRule", new { DaysFromHidingToDeleting = 0, DaysFromUploadingToHiding = 1 }, Auth("rules-bucket"))));
            Assert.Equal(12, ErrorCode(service.Send(HttpMethod.Post, "AWSCloudReplicator/configuration/bucketLifeCycleRule", rule, Auth("rules-bucket"))));
            Assert.Equal(108, ErrorCode(Post("configuration/bucketLifeCycleRule", rule, Auth("no-such-bucket"))));

            // Browsing: key and bucket.
            var browse = ("x-browse-maxNumberOfKeysInResponse", "5");
            Assert.Equal(107, ErrorCode(service.Send(HttpMethod.Get, R + "container/items", null, wrongKey.Append(browse).ToArray())));
            Assert.Equal(108, ErrorCode(service.Send(HttpMethod.Get, R + "container/items", null, Auth("no-such-bucket").Append(browse).ToArray())));

            // Downloads: unknown snapshot, names not in the bucket, paths already in a snapshot.
            var absent = new[] { Path.Combine(dir, "absent-" + Guid.NewGuid()) };
            Assert.Equal(105, ErrorCode(Post("downloads", new { SnapshotId = 999999 }, Auth())));
            Assert.Equal(23, ErrorCode(Post("recovery/downloads", absent, Auth())));
            Assert.Equal(6, ErrorCode(Post("recovery/withoutdownloads", absent, Auth())));
            // The file uploaded above already belongs to a snapshot, so recovering it gives 102.
            Assert.Equal(102, ErrorCode(Post("recovery/downloads", new[] { file }, Auth())));

            // Deleting what does not exist.
            Assert.Equal(3, ErrorCode(service.Send(HttpMethod.Delete, R + "uploads/999999")));
            Assert.Equal(7, ErrorCode(service.Send(HttpMethod.Delete, R + "downloads/999999")));
            Assert.Equal(19, ErrorCode(service.Send(HttpMethod.Delete, R + "snapshots/999999")));
        }

        /// <summary>
        /// Key id, application key and bucket, under the header names the service reads.
        /// </summary>
        private static (string, string)[] Auth(string bucket = "test-bucket") =>
            new[] { ("x-blackblaze-accountid", KeyId), ("x-blackblaze-applicationkey", AppKey), ("x-blackblaze-bucket", bucket) };

        private int Validate(string key, string bucket) =>
            (int)ServiceFixture.Json(Post("validation/validateSettings", new { AccountID = KeyId, ApplicationKey = key, BucketName = bucket }))["validationCode"];

        /// <summary>
        /// Unlike the Azure tests, any status other than 200 OK is accepted before reading
        /// errorCode.
        /// </summary>
        private static int ErrorCode(HttpResponseMessage response)
        {
            Assert.NotEqual(HttpStatusCode.OK, response.StatusCode);
            return (int)ServiceFixture.Json(response)["errorCode"];
        }

        /// <summary>Files of the given sizes with random bytes and names unique in the bucket.</summary>
        private static List<string> NewFiles(string folder, params int[] sizes)
        {
            var random = new Random();
            return sizes.Select(size =>
            {
                var bytes = new byte[size];
                random.NextBytes(bytes);
                var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".bin");
                File.WriteAllBytes(path, bytes);
                return path;
            }).ToList();
        }

        private HttpResponseMessage Upload(List<string> files) => Post("uploads", files, Auth());

        private HttpResponseMessage Post(string path, object body, params (string, string)[] headers) =>
            service.Send(HttpMethod.Post, R + path, body, headers);

        private JToken Get(string path) => ServiceFixture.Json(service.Send(HttpMethod.Get, R + path));

        /// <summary>
        /// Polls every 250 ms up to 240 times, about a minute. Failed ends the wait with a failed
        /// assertion, and any status other than Completed or Failed keeps it polling. The route is
        /// given without its trailing slash.
        /// </summary>
        private JToken WaitFor(string route, HttpResponseMessage created)
        {
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            var id = (int)ServiceFixture.Json(created)["id"];
            for (var i = 0; i < 240; i++)
            {
                var job = Get($"{route}/{id}");
                if ((string)job["status"] == "Completed" || (string)job["status"] == "Failed")
                {
                    Assert.Equal("Completed", (string)job["status"]);
                    return job;
                }

                Thread.Sleep(250);
            }

            throw new TimeoutException($"{route}/{id} did not finish");
        }

        // The stand-in itself, to check what the service wrote.
        private static JObject Authorize()
        {
            var request = new HttpRequestMessage(HttpMethod.Get, Environment.GetEnvironmentVariable("BackBlazeAuthorizeUrl") + "/b2api/v1/b2_authorize_account");
            request.Headers.TryAddWithoutValidation("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(KeyId + ":" + AppKey)));
            return JObject.Parse(B2.SendAsync(request).Result.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result);
        }

        private static JObject StandIn(string call, object body)
        {
            // Authorizes again on every call, so each request carries a fresh token.
            var auth = Authorize();
            var request = new HttpRequestMessage(HttpMethod.Post, auth["apiUrl"] + "/b2api/v1/" + call) { Content = new StringContent(JObject.FromObject(body).ToString()) };
            request.Headers.TryAddWithoutValidation("Authorization", (string)auth["authorizationToken"]);
            return JObject.Parse(B2.SendAsync(request).Result.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result);
        }

        private static List<string> StandInNames(string prefix)
        {
            // Looks up the id of test-bucket in the bucket list, then lists the file names that
            // start with the prefix.
            var bucketId = (string)StandIn("b2_list_buckets", new { accountId = KeyId })["buckets"].Single(b => (string)b["bucketName"] == "test-bucket")["bucketId"];
            return StandIn("b2_list_file_names", new { bucketId, prefix })["files"].Select(f => (string)f["fileName"]).ToList();
        }

        private static byte[] StandInBytes(string name)
        {
            var auth = Authorize();
            // Downloads by name from downloadUrl/file/test-bucket/name, sending the authorization
            // token.
            var request = new HttpRequestMessage(HttpMethod.Get, auth["downloadUrl"] + "/file/test-bucket/" + name);
            request.Headers.TryAddWithoutValidation("Authorization", (string)auth["authorizationToken"]);
            return B2.SendAsync(request).Result.EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync().Result;
        }
    }
}
