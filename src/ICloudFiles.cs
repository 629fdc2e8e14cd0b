/*
 * Cloud storage contract: store named bytes, fetch capped bytes by id, list files.
 */
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows.Forms;
namespace Atlas {
public interface ICloudFiles{void Put(string name,byte[] bytes);byte[] Get(string id,int maximum);List<CloudFile> List();}
}
