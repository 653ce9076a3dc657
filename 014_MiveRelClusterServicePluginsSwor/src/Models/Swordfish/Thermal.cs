/*
 * Models temperature sensors and a thermal resource that embeds arrays of them, plus fans and
 * redundancy entries. Callers fill the public XmlIgnore'd Objects fields. Each serialized array is
 * produced on read by handing the raw array and the property's name to the
 * PreprocessEmbeddedCollection extension.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;
using JetBrains.Annotations;
using MiveRel.ClusterService.Plugins.Swordfish.Mappers;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
    /// <summary>
    /// Readings and thresholds are ints, so values are whole degrees, and any threshold left
    /// unassigned serializes as 0.
    /// </summary>
    [DataContract]
    public class Temperature : BaseSwordfish
    {
        [DataMember, UsedImplicitly]
        public int SensorNumber { get; set; }
        
        [DataMember, UsedImplicitly]
        public int ReadingCelsius { get; set; }
        
        [DataMember, UsedImplicitly]
        public int UpperThresholdNonCritical { get; set; }
        
        [DataMember, UsedImplicitly]
        public int UpperThresholdCritical { get; set; }
        
        [DataMember, UsedImplicitly]
        public int UpperThresholdFatal { get; set; }
        
        [DataMember, UsedImplicitly]
        public int LowerThresholdNonCritical { get; set; }
        
        [DataMember, UsedImplicitly]
        public int LowerThresholdCritical { get; set; }
        
        [DataMember, UsedImplicitly]
        public int LowerThresholdFatal { get; set; }
        
        [DataMember, UsedImplicitly]
        public int MinReadingRange { get; set; }
        
        [DataMember, UsedImplicitly]
        public int MaxReadingRange { get; set; }
        
        [DataMember, UsedImplicitly]
        public string PhysicalContext { get; set; }
        
        [DataMember, UsedImplicitly]
        public BaseReference[] RelatedItem { get; set; }
    }
    
    [DataContract]
    public class Thermal : BaseSwordfish
    {
        /// <summary>
        /// A public field rather than a property, and not a DataMember, so only the Temperatures
        /// getter exposes it.
        /// </summary>
        [XmlIgnore]
        public Temperature[] TemperatureObjects;
        
        [DataMember, UsedImplicitly]
        public Temperature[] Temperatures
        {
            // nameof yields "Temperatures", the same key the DataMember serializes under, so
            // renaming the property keeps the two in step.
            get { return this.PreprocessEmbeddedCollection(nameof(Temperatures), TemperatureObjects); }
        }
        
        [XmlIgnore]
        public Fan[] FanObjects;
        
        [DataMember, UsedImplicitly]
        public Fan[] Fans
        {
            get { return this.PreprocessEmbeddedCollection(nameof(Fans), FanObjects); }
        }
        
        [XmlIgnore]
        public Redundancy[] RedundancyObjects;
     
        [DataMember, UsedImplicitly]
        public Redundancy[] Redundancy
        {
            // The property shares its name with the Redundancy type, and nameof here yields
            // "Redundancy".
            get { return this.PreprocessEmbeddedCollection(nameof(Redundancy), RedundancyObjects); }
        }
    }
}
