namespace CloudInteractionManager.AzureInteraction
{
    /// <summary>
    /// A block staged in an earlier run: its block id and the part number it was cut as.
    /// </summary>
    public class AzurePart
    {
        public string BlockId { get; set; }
        public long PartNumber { get; set; }
    }
}
