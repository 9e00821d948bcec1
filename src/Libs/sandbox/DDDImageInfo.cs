using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SbxWizard.Libs.sandbox
{
    /// <summary>
    /// The JSON description of a DDD image.
    /// </summary>
    [DataContract]
    public class DDDImageInfo
    {
        [DataMember]
        public string guid { get; set; }
        [DataMember]
        public string os_type { get; set; }
        [DataMember]
        public string os_id { get; set; }
        [DataMember]
        public List<string> apps { get; set; }
        [DataMember]
        public string bit_length { get; set; }
        [DataMember]
        public string created_by { get; set; }
        [DataMember]
        public string description { get; set; }
    }
}
