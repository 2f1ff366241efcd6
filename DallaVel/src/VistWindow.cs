/*
 * Holds one window entry for data-contract serialization, mapping its name, display name and
 * selected flag to snake_case keys.
 */
using System;
using System.Runtime.Serialization;

namespace DallaVel
{
    [DataContract]
    class VistWindow
    {
        [DataMember(Name = "name")]
        public String Name { get; set; }

        [DataMember(Name = "display_name")]
        public String DisplayName { get; set; }

        [DataMember(Name = "selected")]
        public bool Selected { get; set; }
    }
}
