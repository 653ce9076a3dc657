/*
 * Drives the five S3-style replicators through the running service against a moto server found
 * through MOTO_URL. It checks validation, listing, multipart upload, snapshots, downloads,
 * recovery, bucket lifecycle rules and error codes. The constructor makes one bucket per provider,
 * named from the provider prefix and a per-instance suffix; because xUnit makes a new instance for
 * each test, every test works in fresh buckets. Moto, PutObject, Keys and ObjectBytes reach moto
 * directly to set up and inspect state, while Post, Send, Get and Validate go through the service.
 * Jobs start with a POST that must answer 201, and WaitFor polls them until they are Completed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Service.Tests
{
    /// <summary>
    /// The S3 family through the running host against moto (MOTO_URL, set by .ci/run), passed to the
    /// service as x-serviceURL. One bucket a provider and test, made with plain HTTP.
    /// </summary>
    [Collection("Service")]
    public class S3FamilyTests : IDisposable
    {
        // Replicator name and the config key of its part size.
        private static readonly Provider[] Family =
        {
            new("AWSCloudReplicator", "MinimumPartSizeMB"), new("WasabiCloudReplicator", "WasabiMinimumPartSizeMB"), new("CloudianCloudReplicator", "CloudianMinimumPartSizeMB"),
            new("ActiveScaleCloudReplicator", "AciveScaleMinimumPartSizeMB"), new("S3CompatibleCloudReplicator", "S3CompatibleMinimumPartSizeMB")
        };

        /// <summary>
        /// One client shared by all instances for direct calls to moto, which bypass the service.
        /// </summary>
        private static readonly HttpClient S3 = new HttpClient();
        /// <summary>
        /// The trailing slash is removed because Moto joins paths with its own "/". The value is
        /// null when the variable is unset, and the constructor then fails its assertion.
        /// </summary>
        private static readonly string MotoUrl = Environment.GetEnvironmentVariable("MOTO_URL")?.TrimEnd('/');
        private readonly ServiceFixture service;
        /// <summary>
        /// Files made by NewFiles and recovery targets live here; Dispose deletes the folder and
        /// everything in it.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "s3-tests-" + Guid.NewGuid());
        /// <summary>
        /// Added to every bucket name so that buckets from different test instances on the same
        /// moto do not clash.
        /// </summary>
        private readonly string suffix = Guid.NewGuid().ToString("N");

        public S3FamilyTests(ServiceFixture service)
        {
            this.service = service;
            Assert.False(string.IsNullOrEmpty(MotoUrl), "MOTO_URL must point at moto (see .ci/run)");
            Directory.CreateDirectory(dir);
            // Each bucket's creation must answer 200, so a moto problem fails every test before
            // its body runs.
            Assert.All(Family, p => Assert.Equal(HttpStatusCode.OK, Moto(HttpMethod.Put, Bucket(p)).StatusCode));
        }

        /// <summary>
        /// Only the local folder is removed; the buckets stay in moto.
        /// </summary>
        public void Dispose() => Directory.Delete(dir, true);

        [Fact]
        public void ValidateSettingsPassesNamesMissingBucketAndHeartbeatAnswers()
        {
            foreach (var p in Family)
            {
                // For AWS, Ok also means the Glacier check (stubs/AWSSDK.Glacier) reached moto.
                Assert.Equal(0, Validate(p, Bucket(p)));
                // A bucket name never created in moto must give 108 instead of 0.
                Assert.Equal(108, Validate(p, "no-such-bucket"));
                Assert.Equal("v2//" + p.Name, (string)Get(p, "validation/heartbeat")["replicatorString"]);
            }
        }

        [Fact]
        public void ContainerItemsListsTheBucket()
        {
            foreach (var p in Family)
            {
                foreach (var key in new[] { "a1.txt", "a2.txt", "b1.txt" })
                {
                    // Each object's content is its own key, written straight into moto without
                    // going through the service.
                    PutObject(p, key, Encoding.UTF8.GetBytes(key));
                }

                // Browsing needs the full credentials plus the browse headers. With prefix "a" and
                // room for 10 keys, only a1.txt and a2.txt are expected, in that order.
                var items = ServiceFixture.Json(service.Send(HttpMethod.Get, p.Name + "/container/items", null,
                    Auth(p).Append(("x-browse-maxNumberOfKeysInResponse", "10")).Append(("x-browse-prefix", "a")).ToArray()));
                Assert.Equal(new[] { "a1.txt", "a2.txt" }, items.Select(i => (string)i["keyName"]));
            }
        }

        [Fact]
        public void UploadRunsMultipartForFilesOverThePartSizeAndDeleteRemovesTheObjects()
        {
            // Reads the config.json the fixture wrote, so part sizes come from the shipped
            // settings.
            var config = JObject.Parse(File.ReadAllText(Path.Combine(service.WorkDir, "config.json")));
            foreach (var p in Family)
            {
                // One byte over the configured part size: two parts, so moto's ETag ends in "-2".
                var files = NewFiles((int)long.Parse((string)config[p.PartSizeKey]) * 1024 * 1024 + 1, 100);
                // For example, a part size of 5 gives 5 × 1024 × 1024 + 1 = 5,242,881 bytes for
                // the first file; the second file is 100 bytes.
                var job = WaitFor(p, "uploads/", Post(p, "uploads", files));
                var id = (int)job["id"];
                // Each object is keyed by the file name alone and must match the local bytes
                // exactly.
                Assert.All(files, f => Assert.Equal(File.ReadAllBytes(f), ObjectBytes(p, Path.GetFileName(f))));
                // This is a HEAD request for the first file's object. The ETag's Tag keeps its
                // quotes, hence the closing quote in the expected suffix.
                Assert.EndsWith("-2\"", Moto(HttpMethod.Head, Bucket(p) + "/" + Path.GetFileName(files[0])).Headers.ETag.Tag);

                // The interval 0 to id + 1 includes this job whatever else the shared database
                // holds.
                Assert.Contains(Get(p, $"uploads?startInterval=0&stopInterval={id + 1}"), u => (int)u["id"] == id);
                Assert.Equal(id, (int)Get(p, $"uploads/getUploadBySnapshot/{job["snapshotId"]}")["id"]);
                // Delete goes through Send without credential headers; the job is named by its id
                // alone.
                Assert.Equal(HttpStatusCode.OK, Send(p, HttpMethod.Delete, $"uploads/{id}").StatusCode);
                // After the delete, looking up the job gives errorCode 2 and the bucket has no
                // keys left.
                Assert.Equal(2, (int)Get(p, $"uploads/{id}")["errorCode"]);
                Assert.Empty(Keys(p));
            }
        }

        [Fact]
        public void SnapshotRoutesFindTheSnapshotAndDeleteRemovesTheObjects()
        {
            foreach (var p in Family)
            {
                var files = NewFiles(100, 200);
                // Two files of 100 and 200 bytes.
                var snapshotId = (int)WaitFor(p, "uploads/", Post(p, "uploads", files))["snapshotId"];

                Assert.Contains(Get(p, $"snapshots?startInterval=0&stopInterval={snapshotId + 1}"), s => (int)s["id"] == snapshotId);
                // Item paths are the full local paths that were posted, compared without regard to
                // order.
                Assert.Equal(files.OrderBy(f => f), Get(p, $"snapshots/{snapshotId}/items").Select(i => (string)i["path"]).OrderBy(f => f));
                // The full path is escaped because its directory separators would otherwise split
                // the route.
                Assert.Equal(snapshotId, (int)Get(p, "snapshots/getByFilePath/" + Uri.EscapeDataString(files[0]))["id"]);
                Assert.Equal(snapshotId, (int)Get(p, "snapshots/getByFileName/" + Path.GetFileName(files[1]))["id"]);

                // The bucket belongs to this test, so it holds just this snapshot's two objects.
                Assert.Equal(2, Keys(p).Count);
                Assert.Equal(HttpStatusCode.OK, Send(p, HttpMethod.Delete, $"snapshots/{snapshotId}").StatusCode);
                // Once deleted, the snapshot lookup gives errorCode 13, and the next line requires
                // its objects to be gone from the bucket.
                Assert.Equal(13, (int)Get(p, $"snapshots/{snapshotId}")["errorCode"]);
                Assert.Empty(Keys(p));
            }
        }

        [Fact]
        public void DownloadsBringTheSnapshotBackAndDeleteRemovesTheJob()
        {
            foreach (var p in Family)
            {
                var files = NewFiles(5_500_000, 10);
                var snapshotId = (int)WaitFor(p, "uploads/", Post(p, "uploads", files))["snapshotId"];
                var bytes = files.Select(File.ReadAllBytes).ToList();
                // One file is removed and one overwritten, so the download must recreate the first
                // and restore the second to its uploaded bytes.
                File.Delete(files[0]);
                File.WriteAllText(files[1], "changed");

                // Short credentials (no bucket, no region): both come from the snapshot.
                var id = (int)WaitFor(p, "downloads/", Post(p, "downloads", new { SnapshotId = snapshotId }, null))["id"];
                // Passing null for the bucket sends only the keys and service URL as headers;
                // afterwards every file holds its original bytes again.
                Assert.Equal(bytes, files.Select(File.ReadAllBytes));

                Assert.Contains(Get(p, $"downloads?startInterval=0&stopInterval={id + 1}"), d => (int)d["id"] == id);
                // Single requires this snapshot to have exactly one download.
                Assert.Equal(id, (int)Get(p, $"downloads/getDownloadsBySnapshot/{snapshotId}").Single()["id"]);
                Assert.Equal(HttpStatusCode.OK, Send(p, HttpMethod.Delete, $"downloads/{id}").StatusCode);
                // A deleted download gives errorCode 5 when looked up.
                Assert.Equal(5, (int)Get(p, $"downloads/{id}")["errorCode"]);
            }
        }

        [Fact]
        public void RecoveryDownloadsTheObjectsAndWithoutDownloadsRecordsThem()
        {
            foreach (var p in Family)
            {
                // The provider prefix keeps each loop pass's local files apart in the shared
                // folder, and the file name doubles as the object key.
                var paths = new[] { "r1.bin", "r2.bin", "local.txt" }.Select(n => Path.Combine(dir, p.Prefix + n)).ToList();
                // The first object is 5,300,000 random bytes from a fixed seed of 7; the second is
                // three bytes.
                var bytes = new[] { new byte[5_300_000], new byte[] { 1, 2, 3 } };
                new Random(7).NextBytes(bytes[0]);
                PutObject(p, Path.GetFileName(paths[0]), bytes[0]);
                PutObject(p, Path.GetFileName(paths[1]), bytes[1]);

                // The first two paths do not exist locally, so recovery has to fetch them from the
                // bucket by file name.
                WaitFor(p, "downloads/", Post(p, "recovery/downloads", paths.Take(2)));
                Assert.Equal(bytes, paths.Take(2).Select(File.ReadAllBytes));

                File.WriteAllText(paths[2], "kept here and there");
                PutObject(p, Path.GetFileName(paths[2]), File.ReadAllBytes(paths[2]));
                // This route answers with a snapshot rather than a job, for a file that exists
                // both locally and in the bucket.
                var snapshot = ServiceFixture.Json(Post(p, "recovery/withoutdownloads", paths.Skip(2)));
                Assert.Equal("Cloud", (string)snapshot["location"]);
                Assert.Equal(paths[2], (string)Get(p, $"snapshots/{snapshot["id"]}/items").Single()["path"]);
            }
        }

        [Fact]
        public void AwsBucketRetentionWritesTheLifecycleRuleAndS3RegionsListsRegions()
        {
            // Family[0] is AWS, the provider Retention always posts for.
            var aws = Family[0];
            Assert.Equal(HttpStatusCode.OK, Retention(7).StatusCode);
            // Reads the lifecycle configuration stored in moto, matching by local name so the XML
            // namespace does not matter.
            var rule = Xml(Bucket(aws) + "?lifecycle").Descendants().Single(e => e.Name.LocalName == "Rule");
            // Expected, in order: the rule ID, the 30 days from RetentionDaysFromS3ToGlacier, the
            // GLACIER storage class, and the 7 clean-up days passed to Retention.
            Assert.Equal(new[] { "CloudReplicatorRuleId", "30", "GLACIER", "7" },
                new[] { "ID", "Days", "StorageClass", "DaysAfterInitiation" }.Select(n => rule.Descendants().Single(e => e.Name.LocalName == n).Value));

            // Rules in the bucket: validation names them, an AWS upload job still accepts the bucket.
            Assert.Equal(109, Validate(aws, Bucket(aws)));
            // A single 10-byte file; WaitFor asserts that the job reaches Completed.
            WaitFor(aws, "uploads/", Post(aws, "uploads", NewFiles(10)));

            Assert.Contains("eu-central-1", Get(aws, "configuration/s3Regions").Select(r => (string)r));
            // Zero clean-up days are refused with 12, and a bucket missing from moto with 108, as
            // in validation.
            Assert.Equal(12, ErrorCode(Retention(0)));
            Assert.Equal(108, ErrorCode(Retention(7, "no-such-bucket")));
        }

        [Fact]
        public void LifecycleRulesAreCheckedAsEachProviderValidates()
        {
            // One enabled rule for the whole bucket, not written by the service, that expires
            // objects after 9 days.
            var rules = "<LifecycleConfiguration><Rule><ID>other</ID><Filter><Prefix/></Filter><Status>Enabled</Status>" +
                        "<Expiration><Days>9</Days></Expiration></Rule></LifecycleConfiguration>";
            // Skip(1) leaves out AWS, whose rule handling the retention test covers.
            foreach (var p in Family.Skip(1))
            {
                Assert.Equal(HttpStatusCode.OK, Moto(HttpMethod.Put, Bucket(p) + "?lifecycle", new StringContent(rules)).StatusCode);

                // S3 compatible storage does not read the bucket's rules; the others refuse the bucket for uploads.
                var upload = Post(p, "uploads", NewFiles(10));
                // The prefix of S3CompatibleCloudReplicator, as derived by Provider.Prefix.
                if (p.Prefix == "s3compatible")
                {
                    Assert.Equal(0, Validate(p, Bucket(p)));
                    WaitFor(p, "uploads/", upload);
                }
                else
                {
                    Assert.Equal(109, Validate(p, Bucket(p)));
                    // For the other providers, the upload POST itself is refused with 109 rather
                    // than answering 201.
                    Assert.Equal(109, ErrorCode(upload));
                }
            }
        }

        [Fact]
        public void ErrorPathsCarryTheirCodes()
        {
            foreach (var p in Family)
            {
                // For each provider: an unknown bucket gives 108, an unknown snapshot 105, and
                // recovery of a file that is neither local nor in the bucket 23.
                Assert.Equal(108, ErrorCode(Post(p, "uploads", NewFiles(10), "no-such-bucket")));
                Assert.Equal(105, ErrorCode(Post(p, "downloads", new { SnapshotId = 999999 }, null)));
                Assert.Equal(23, ErrorCode(Post(p, "recovery/downloads", new[] { Path.Combine(dir, "not-in-cloud.bin") })));
            }

            // Wasabi accepts its public endpoints and a loopback stand-in only; S3 compatible names a bad signature version.
            Assert.Equal(111, Validate(Family[1], Bucket(Family[1]), "http://s3.example.com"));
            Assert.Equal(270, Validate(Family[4], Bucket(Family[4]), signature: "7"));

            // moto checks signatures after reset-auth: keys it never issued are then refused.
            var previous = ResetAuth("0");
            // With a count of 0, moto checks every request, so the fixed ak/sk keys fail from here
            // on. The finally block restores the previous count so that later tests run without
            // checks.
            try
            {
                foreach (var p in Family)
                {
                    // Both validation and uploads report 107 once moto refuses the keys.
                    Assert.Equal(107, Validate(p, Bucket(p)));
                    Assert.Equal(107, ErrorCode(Post(p, "uploads", NewFiles(10))));
                }
            }
            finally
            {
                ResetAuth(previous);
            }
        }

        /// <summary>
        /// Names stay lower case: Prefix is lower-cased, and the suffix is a Guid in "N" form, 32
        /// hex digits with no dashes.
        /// </summary>
        private string Bucket(Provider p) => p.Prefix + "-" + suffix;

        /// <summary>
        /// Calls moto synchronously. The path is appended after a single slash and may carry a
        /// query such as "?lifecycle".
        /// </summary>
        private static HttpResponseMessage Moto(HttpMethod method, string path, HttpContent content = null) =>
            S3.SendAsync(new HttpRequestMessage(method, MotoUrl + "/" + path) { Content = content }).Result;

        /// <summary>
        /// Used for bucket listings and lifecycle rules; the status is not checked before parsing.
        /// </summary>
        private static XDocument Xml(string path) => XDocument.Parse(Moto(HttpMethod.Get, path).Content.ReadAsStringAsync().Result);

        // Sets how many requests moto serves before it checks signatures; returns the previous count.
        private static string ResetAuth(string count) =>
            (string)JObject.Parse(Moto(HttpMethod.Post, "moto-api/reset-auth", new StringContent(count)).Content.ReadAsStringAsync().Result)["PREVIOUS_INITIAL_NO_AUTH_ACTION_COUNT"];

        /// <summary>
        /// Reads an object's bytes straight from moto, without checking the status.
        /// </summary>
        private byte[] ObjectBytes(Provider p, string key) => Moto(HttpMethod.Get, Bucket(p) + "/" + key).Content.ReadAsByteArrayAsync().Result;

        /// <summary>
        /// Writes an object straight into the provider's bucket and requires 200.
        /// </summary>
        private void PutObject(Provider p, string key, byte[] bytes) =>
            Assert.Equal(HttpStatusCode.OK, Moto(HttpMethod.Put, Bucket(p) + "/" + key, new ByteArrayContent(bytes)).StatusCode);

        /// <summary>
        /// Key names from one listing response of the bucket.
        /// </summary>
        private List<string> Keys(Provider p) => Xml(Bucket(p)).Descendants().Where(e => e.Name.LocalName == "Key").Select(e => e.Value).ToList();

        // Full credentials, or the short ones (keys and service URL) when bucket is null.
        private (string, string)[] Auth(Provider p, string bucket = "") =>
            new[] { ($"x-{p.Prefix}-accessKey", "ak"), ($"x-{p.Prefix}-secretKey", "sk"), ("x-serviceURL", MotoUrl) }.Concat(bucket == null ? new (string, string)[0]
                : new[] { ($"x-{p.Prefix}-bucketName", bucket == "" ? Bucket(p) : bucket), ($"x-{p.Prefix}-loginRegion", "us-east-1") }).ToArray();

        /// <summary>
        /// Sends the credentials in the JSON body rather than as headers and returns
        /// validationCode. serviceUrl defaults to moto, and signature is sent as null unless given.
        /// </summary>
        private int Validate(Provider p, string bucket, string serviceUrl = null, string signature = null) =>
            (int)ServiceFixture.Json(service.Send(HttpMethod.Post, p.Name + "/validation/validateSettings",
                new { AccessKey = "ak", SecretKey = "sk", Bucket = bucket, Region = "us-east-1", ServiceURL = serviceUrl ?? MotoUrl, SignatureVersion = signature }))["validationCode"];

        /// <summary>
        /// Always posts for AWS. A bucket of "" means this test's AWS bucket; any other value is
        /// sent as the bucket name.
        /// </summary>
        private HttpResponseMessage Retention(int cleanUpDays, string bucket = "") =>
            Post(Family[0], "configuration/bucketRetention", new { RetentionDaysFromS3ToGlacier = 30, RetentionToCleanUpIncompleteUploads = cleanUpDays }, bucket);

        /// <summary>
        /// A bucket of "" uses the provider's own test bucket, null drops the bucket and region
        /// headers, and any other value replaces the bucket name.
        /// </summary>
        private HttpResponseMessage Post(Provider p, string path, object body, string bucket = "") => service.Send(HttpMethod.Post, p.Name + "/" + path, body, Auth(p, bucket));

        /// <summary>
        /// Sends no credential headers; the job and snapshot routes it is used with name their
        /// target by id.
        /// </summary>
        private HttpResponseMessage Send(Provider p, HttpMethod method, string path) => service.Send(method, p.Name + "/" + path);

        private JToken Get(Provider p, string path) => ServiceFixture.Json(Send(p, HttpMethod.Get, path));

        /// <summary>
        /// Asserts 400 itself, so callers can pass the raw response.
        /// </summary>
        private static int ErrorCode(HttpResponseMessage response)
        {
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            return (int)ServiceFixture.Json(response)["errorCode"];
        }

        /// <summary>
        /// Each size makes one file of random bytes under dir with a fresh Guid name. The Random is
        /// unseeded, so contents differ between runs.
        /// </summary>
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

        // The job once it ended, which must be Completed.
        private JToken WaitFor(Provider p, string route, HttpResponseMessage created)
        {
            // The job must be created with 201 before polling starts, and the id comes from that
            // reply.
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            var id = (int)ServiceFixture.Json(created)["id"];
            var job = Get(p, route + id);
            // Polls every 250 ms while the status is Created or Running, at most 240 times, which
            // is about a minute. A job still unfinished by then fails the Completed assertion.
            for (var i = 0; i < 240 && (string)job["status"] is "Created" or "Running"; i++)
            {
                Thread.Sleep(250);
                job = Get(p, route + id);
            }

            Assert.Equal("Completed", (string)job["status"]);
            return job;
        }

        /// <summary>
        /// Name is the route prefix at the service, and PartSizeKey is the config.json key read by
        /// the multipart test.
        /// </summary>
        public sealed record Provider(string Name, string PartSizeKey)
        {
            // Header prefix: x-aws-..., x-wasabi-..., x-s3compatible-...
            public string Prefix => Name.Replace("CloudReplicator", "").ToLowerInvariant();
        }
    }
}
