namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish
{
    /// <summary>
    /// Collection of System1 resources under the Uid "Systems", the link the service root gives.
    /// </summary>
    public class System1Collection : BaseCollection<System1>
    {
        public System1Collection() : base(DefaultUid, DefaultName, null)
        {
        }
        // ReSharper disable once InconsistentNaming

        public static readonly string DefaultName = "System Collection";
        // ReSharper disable once InconsistentNaming

        public static readonly string DefaultUid = "Systems";
    }
}
