/*
 * BackBlaze login input: account ID, application key and target bucket name.
 */
namespace Common.Models.BackBlaze
{
    public class BackBlazeAuthModel : AuthModelBase
    {
        public string AccountID { get; set; }
        public string ApplicationKey { get; set; }
        public string BucketName { get; set; }
    }
}
