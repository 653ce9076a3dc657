namespace Common.Models
{
    /// <summary>
    /// Base of every replicator's credentials model.
    /// </summary>
    public class AuthModelBase
    {
    }
}
