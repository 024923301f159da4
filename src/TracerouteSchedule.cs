/*
 * Describes one traceroute target as a data-contract object with the fields fqdn, ip_type and
 * global_traceroute_id. Value equality covers all three fields, so schedules can be compared and
 * deduplicated in sets and dictionaries.
 */
using System.Runtime.Serialization;

namespace Aggregator.Agent.Core
{
    [DataContract]
    public class TracerouteSchedule
    {
        /// <summary>
        /// EmitDefaultValue false leaves null strings and a zero id out of the serialized form.
        /// </summary>
        [DataMember(Name = "fqdn", EmitDefaultValue = false)]
        public string Fqdn { get; set; }

        [DataMember(Name = "ip_type", EmitDefaultValue = false)]
        public string IpType { get; set; }

        [DataMember(Name = "global_traceroute_id", EmitDefaultValue = false)]
        public long TracerouteId { get; set; }

        public bool Equals(TracerouteSchedule other)
        {
            if (other == null)
            {
                return false;
            }
            return this.TracerouteId == other.TracerouteId &&
                this.Fqdn == other.Fqdn &&
                this.IpType == other.IpType;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as TracerouteSchedule);
        }

        /// <summary>
        /// Hashing only the id stays consistent with Equals, because equal schedules always share
        /// an id.
        /// </summary>
        public override int GetHashCode()
        {
            return this.TracerouteId.GetHashCode();
        }

        public static bool operator ==(TracerouteSchedule a, TracerouteSchedule b)
        {
            // The cast to object avoids recursing into this operator when checking for null.
            if ((object)a == null)
            {
                return ((object)b == null);
            }
            // Return true if the fields match:
            return a.Equals(b);
        }

        public static bool operator !=(TracerouteSchedule a, TracerouteSchedule b) => !(a == b);
    }
}
