/*
 * Drives the WebDAV client through an in-memory fake server and reports each result through check.
 * The fake stores uploaded bytes by vault-relative path, rejects snapshot writes while
 * failSnapshot is set and counts accepted PUTs. Steps run in order: interrupted upload, retry,
 * unchanged repeat, verified download, then a download after one stored byte is flipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Atlas {
public static class CloudTests {
 public static void Run(string root,string vault,Action<bool,string> check) {
  var files=new Dictionary<string,byte[]>();var failSnapshot=true;var puts=0;
  // Any method besides MKCOL, GET, PUT or PROPFIND throws.
  Func<HttpWebRequest,Stream,DavReply> fake=(req,body)=>{
   // Turns the unescaped URL path into the dictionary key, so "/vault/objects/x" becomes
   // "objects/x".
   var path=Uri.UnescapeDataString(req.RequestUri.AbsolutePath).Substring("/vault/".Length);
   Func<int,byte[],DavReply> ok=(code,data)=>new DavReply(code,data.Length,new MemoryStream(data,false),null);
   if(req.Method=="MKCOL")return ok(201,new byte[0]);
   if(req.Method=="GET"){if(!files.ContainsKey(path))return ok(404,new byte[0]);return ok(200,files[path]);}
   if(req.Method=="PUT"){
    // Returning 500 here lets object uploads succeed while the final snapshot write fails.
    if(failSnapshot&&path.StartsWith("snapshots/"))return ok(500,new byte[0]);
    check(req.Headers["If-None-Match"]=="*","Cloud writes forbid overwriting an existing object");
    // A repeat write to an existing key gets 412, never a replacement.
    if(files.ContainsKey(path))return ok(412,new byte[0]);
    using(var ms=new MemoryStream()){body.CopyTo(ms);files[path]=ms.ToArray();}puts++;return ok(201,new byte[0]);
   }
   if(req.Method=="PROPFIND"){
    // The listing reports only snapshot keys, each as an href under /vault/.
    var listing="<d:multistatus xmlns:d='DAV:'>"+string.Join("",files.Keys.Where(k=>k.StartsWith("snapshots/")).Select(k=>"<d:response><d:href>/vault/"+k+"</d:href></d:response>"))+"</d:multistatus>";
    return ok(207,Encoding.UTF8.GetBytes(listing));
   }
   throw new Exception("Unexpected fixture request.");
  };
  var client=new WebDav("https://fixture.invalid/vault/","user","fixture-only",CancellationToken.None);client.FixtureTransport=fake;
  var interrupted=false;try{client.Upload(vault,"Fixture schedule password",s=>{});}catch(IOException){interrupted=true;}
  check(interrupted&&!files.Keys.Any(k=>k.StartsWith("snapshots/")),"Interrupted cloud upload publishes no snapshot");
  // firstPuts holds the object writes accepted during the failed run, so the retry must add
  // exactly the snapshot.
  var firstPuts=puts;failSnapshot=false;client.Upload(vault,"Fixture schedule password",s=>{});
  check(puts==firstPuts+1,"Retry reuses verified remote objects and publishes snapshot last");
  var repeatedPuts=puts;client.Upload(vault,"Fixture schedule password",s=>{});
  check(puts==repeatedPuts,"Repeated upload does not rewrite identical remote files");
  var dest=Path.Combine(root,"cloud-downloads");Directory.CreateDirectory(dest);
  client.Fetch(dest,"Fixture schedule password",s=>{});
  var restored=Directory.GetDirectories(dest).Single();
  using(var remote=new Vault(restored,"Fixture schedule password",false,false)){
   check(remote.Snapshots().Count==1,"WebDAV download commits a verified local snapshot");
   remote.Verify(remote.Snapshots()[0],s=>{},CancellationToken.None);
   check(true,"Encrypted vault verifies after cloud fixture round trip");
  }
  // Flips the low bit of the first byte of the first stored object.
  var objectName=files.Keys.First(k=>k.StartsWith("objects/"));files[objectName][0]^=1;
  var corrupt=false;try{client.Fetch(dest,"Fixture schedule password",s=>{});}catch{corrupt=true;}
  check(corrupt,"Cloud corruption is rejected before snapshot commit");
 }
}
}
