using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
    /// <summary>
    /// One durable name paired with the format that tells how to read it.
    /// </summary>
    [DataContract]
    public class Identifier
    {
        /// <summary>
        /// Format of the DurableName used for persistent and globally unique definition of an instance.
        /// </summary>
        [DataMember]
        public string DurableNameFormat { get; set; }

        /// <summary>
        /// For persistent and globally unique definition of an instance.
        /// </summary>
        [DataMember]
        public string DurableName { get; set; }
    }
}
