/*
 * Azure validation input: container name, account name and key, and a region string.
 */
namespace Common.Models.Azure
{
    public class AzureValidationInputModel
        : ValidationInputModelBase
    {
        public string ContainerName { get; set; }

        public string AccountKey { get; set; }

        public string AccountName { get; set; }
        public string Region { get; set; }
    }
}
