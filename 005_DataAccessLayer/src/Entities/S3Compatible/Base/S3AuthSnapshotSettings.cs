/*
 * Holds the bucket, region, access key pair, service URL and signature version shared by the
 * Wasabi, Cloudian and generic S3-compatible settings. Every value is marked required and mapped
 * to a column of its own name.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataAccessLayer.Entities.S3Compatible.Base
{
    /// <summary>
    /// Common for all S3 based providers
    /// </summary>
    public class S3AuthSnapshotSettings:SnapshotSettings
    {
        [Column("BucketName")]
        [Required]
        public string BucketName { get; set; }

        [Column("LoginRegion")]
        [Required]
        public string LoginRegion { get; set; }

        [Column("AccessKey")]
        [Required]
        public string AccessKey { get; set; }

        [Column("SecretKey")]
        [Required]
        public string SecretKey { get; set; }

        [Column("ServiceURL")]
        [Required]
        public string ServiceURL { get; set; }

        /// <summary>
        /// The helper fills this with "4" when the incoming model leaves it empty.
        /// </summary>
        [Column("SignatureVersion")]
        [Required]
        public string SignatureVersion { get; set; }
    }
}
