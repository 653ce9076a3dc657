/*
 * Models a voltage sensor as a DataContract of plain settable values. It holds the reading, upper
 * and lower thresholds at three severity levels, the reading range, a physical-context string and
 * references to related items.
 */
using System.Runtime.Serialization;
using JetBrains.Annotations;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
    [DataContract]
    public class Voltage : BaseSwordfish
    {
        /// <summary>
        /// SensorNumber is an int, whereas the readings and thresholds below are doubles holding
        /// fractional volts.
        /// </summary>
        [DataMember, UsedImplicitly]
        public int SensorNumber { get; set; }
        
        [DataMember, UsedImplicitly]
        public double ReadingVolts { get; set; }
        
        [DataMember, UsedImplicitly]
        public double UpperThresholdNonCritical { get; set; }
        
        [DataMember, UsedImplicitly]
        public double UpperThresholdCritical { get; set; }
        
        [DataMember, UsedImplicitly]
        public double UpperThresholdFatal { get; set; }
        
        [DataMember, UsedImplicitly]
        public double LowerThresholdNonCritical { get; set; }
        
        [DataMember, UsedImplicitly]
        public double LowerThresholdCritical { get; set; }
        
        [DataMember, UsedImplicitly]
        public double LowerThresholdFatal { get; set; }
        
        [DataMember, UsedImplicitly]
        public double MinReadingRange { get; set; }
        
        [DataMember, UsedImplicitly]
        public double MaxReadingRange { get; set; }
        
        [DataMember, UsedImplicitly]
        public string PhysicalContext { get; set; }
        
        /// <summary>
        /// Null when unassigned. The DataMember sets no EmitDefaultValue, so JSON then carries an
        /// explicit null.
        /// </summary>
        [DataMember, UsedImplicitly]
        public BaseReference[] RelatedItem { get; set; }
    }
}
