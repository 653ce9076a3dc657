namespace Common.Models
{
    /// <summary>
    /// One setting of config.json.
    /// </summary>
    public class ConfigurationModel
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
