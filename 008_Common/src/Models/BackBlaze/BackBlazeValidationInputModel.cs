/*
 * BackBlaze validation input carrying account ID, application key and bucket name as strings.
 */
using System;

namespace Common.Models.BackBlaze
{
    public class BackBlazeValidationInputModel : ValidationInputModelBase
    {
        public String AccountID { get; set; }

        public String ApplicationKey { get; set; }

        public String BucketName { get; set; }
    }
}
