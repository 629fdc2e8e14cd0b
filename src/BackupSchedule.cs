/*
 * Holds backup settings as a data contract, so DataContract serializers such as the JSON one read
 * and write its five marked fields.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Atlas {
    [DataContract]
    public class BackupSchedule {
        [DataMember]
        public string[] Sources;

        [DataMember]
        public string Vault;

        [DataMember]
        public string ConfigHash;

        [DataMember]
        public string ProtectedPassword;

        [DataMember]
        public string Time;
    }
}
