namespace ReplicatorCommon
{
    /// <summary>
    /// Class that contains constants variables
    /// </summary>
    public class ReplicatorCommonConstants
    {
        /// <summary>
        /// Name of variable in route that is used in controller for obtaining a reference to abstract resolver
        /// </summary>
        public const string ReplicatorNameControllerVariable = "replicatorName";
    }
}
