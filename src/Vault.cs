/*
 * Keeps backups in one vault folder: a settings file, content-addressed objects under "objects"
 * named by their SHA-256 hex, and snapshot files under "snapshots" that list file labels, sizes,
 * times and hashes. The constructor must run first, because it sets Info and, for encrypted
 * vaults, derives the 64-byte key. Every object and snapshot is written through WriteEncoded and
 * read back through ReadEncoded. Backup walks the source folders, stores new objects or re-checks
 * existing ones, then writes a snapshot. Restore loads a snapshot, checks every object, and writes
 * the files into a fresh folder marked incomplete until it finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Atlas {
    public sealed class Vault : IDisposable {
        /// <summary>
        /// Set by Unlock and null for unencrypted vaults. Bytes 0–31 are the AES key used by
        /// Cipher, and bytes 32–63 are the HMAC key used by Mac, WriteEncoded and ReadEncoded.
        /// </summary>
        byte[] key;
        public string Root { get; private set; }
        public VaultInfo Info { get; private set; }
        static byte[] Random(int n){ var a=new byte[n]; using(var r=RandomNumberGenerator.Create()) r.GetBytes(a); return a; }
        byte[] Mac(byte[] b){ using(var h=new HMACSHA256(key.Skip(32).ToArray()))return h.ComputeHash(b); }
        /// <summary>
        /// Differing lengths return at once; otherwise the XOR of every byte pair is ORed in, so
        /// the loop always runs the full length. Example: {1,2} against {1,3} gives x=0|1=1, so the
        /// result is false.
        /// </summary>
        static bool Equal(byte[] a,byte[] b){ if(a.Length!=b.Length)return false; int x=0; for(int i=0;i<a.Length;i++) x|=a[i]^b[i]; return x==0; }
        /// <summary>
        /// PBKDF2-SHA256 runs 200000 iterations over the stored salt to give 64 bytes. The proof is
        /// the HMAC of a fixed text and is compared to Info.Proof. A null Proof skips the check,
        /// which is the case while a vault is being created, since Proof is set only after this
        /// call.
        /// </summary>
        void Unlock(string password){ if(!Info.Encrypted)return; if(string.IsNullOrEmpty(password))throw new InvalidOperationException("Enter this backup's password."); using(var p=new Rfc2898DeriveBytes(password,Convert.FromBase64String(Info.Salt),200000,HashAlgorithmName.SHA256))key=p.GetBytes(64); if(Info.Proof!=null&&!Equal(Convert.FromBase64String(Info.Proof),Mac(Encoding.UTF8.GetBytes("Atlas vault v1"))))throw new InvalidOperationException("Incorrect password or damaged backup settings."); }
        public Vault(string root,string password,bool create,bool encrypt){
            // Root becomes an absolute path before any other use, so the later Data.Under
            // comparisons receive full paths.
            Root=Path.GetFullPath(root); Data.NoLinks(Root); var f=Path.Combine(Root,"atlas-vault.json");
            // The settings file is size-checked (65536 bytes) before it is read. Only Format 1 is
            // accepted.
            if(File.Exists(f)){ Data.NoLinks(f); if(new FileInfo(f).Length>65536)throw new InvalidDataException("Invalid vault settings."); Info=Data.Decode<VaultInfo>(File.ReadAllBytes(f)); if(Info.Format!=1)throw new InvalidDataException("Unsupported backup format."); Unlock(password); }
            else { if(!create)throw new InvalidDataException("Choose the Atlas backup folder containing atlas-vault.json."); if(Directory.Exists(Root)&&Directory.EnumerateFileSystemEntries(Root).Any())throw new IOException("Choose an empty folder for a new backup vault."); if(encrypt&&(password==null||password.Length<12))throw new InvalidOperationException("Use a backup password of at least 12 characters."); Info=new VaultInfo{Encrypted=encrypt,Salt=Convert.ToBase64String(Random(32))}; Unlock(password); if(encrypt)Info.Proof=Convert.ToBase64String(Mac(Encoding.UTF8.GetBytes("Atlas vault v1"))); Directory.CreateDirectory(Root); Data.Atomic(f,Data.Encode(Info)); }
            // Both subfolders are created on every open, for new and existing vaults alike.
            foreach(var d in new[]{"objects","snapshots"}){ var p=Path.Combine(Root,d); Data.NoLinks(p); Directory.CreateDirectory(p); }
        }
        /// <summary>
        /// AES-CBC with PKCS7 and a 32-byte key (AES-256). The caller disposes the returned object.
        /// </summary>
        Aes Cipher(byte[] iv){ var a=Aes.Create(); a.Key=key.Take(32).ToArray(); a.IV=iv; a.Mode=CipherMode.CBC; a.Padding=PaddingMode.PKCS7; return a; }
        /// <summary>
        /// CreateNew throws if the path already exists. An encrypted result is laid out as a
        /// 16-byte IV, then the ciphertext, then a 32-byte HMAC tag.
        /// </summary>
        void WriteEncoded(Stream input,string path,CancellationToken token){
            using(var o=new FileStream(path,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None)){
                if(!Info.Encrypted){ Copy(input,o,token); o.Flush(true); return; }
                var iv=Random(16); o.Write(iv,0,16);
                // leaveOpen is true so o stays usable after c is disposed. FlushFinalBlock emits
                // the last padded block before the tag is computed.
                using(var a=Cipher(iv)) using(var c=new CryptoStream(o,a.CreateEncryptor(),CryptoStreamMode.Write,true)) { Copy(input,c,token); c.FlushFinalBlock(); }
                // The tag is computed by reading the file back from position 0, so it covers the
                // IV and the ciphertext. This read-back is why the stream is opened ReadWrite.
                o.Flush(); long end=o.Length; o.Position=0; byte[] tag; using(var h=new HMACSHA256(key.Skip(32).ToArray()))tag=h.ComputeHash(o);
                // Hashing must leave the position at the end so the tag lands right after the
                // ciphertext.
                if(o.Position!=end)throw new IOException("Encryption stream failed."); o.Write(tag,0,tag.Length); o.Flush(true);
            }
        }
        /// <summary>
        /// Uses a 1 MiB buffer. Cancellation is checked after each read, before that chunk is
        /// written.
        /// </summary>
        public static void Copy(Stream input,Stream output,CancellationToken token){ var b=new byte[1<<20]; int n; while((n=input.Read(b,0,b.Length))>0){token.ThrowIfCancellationRequested();output.Write(b,0,n);} }
        /// <summary>
        /// The whole file's tag is checked before any decrypted byte reaches output, so a failed
        /// check writes nothing.
        /// </summary>
        public void ReadEncoded(string path,Stream output,CancellationToken token){
            Data.NoLinks(path);
            using(var f=File.OpenRead(path)){
                if(!Info.Encrypted){Copy(f,output,token);return;}
                // 64 is the smallest valid size: a 16-byte IV, one 16-byte padded block (even
                // empty input produces one), and a 32-byte tag.
                if(f.Length<64)throw new InvalidDataException("Encrypted backup is truncated.");
                // cipher counts every byte before the tag. Example: for a 1000-byte file, 968
                // bytes are hashed and the last 32 are read as the tag.
                long cipher=f.Length-32; var b=new byte[1<<20];
                // A zero-length read before the count runs out means the file is shorter than its
                // reported length.
                using(var h=new HMACSHA256(key.Skip(32).ToArray())) { while(cipher>0){token.ThrowIfCancellationRequested();int n=f.Read(b,0,(int)Math.Min(cipher,b.Length));if(n==0)throw new EndOfStreamException();h.TransformBlock(b,0,n,null,0);cipher-=n;} h.TransformFinalBlock(new byte[0],0,0); byte[] tag=new byte[32]; if(f.Read(tag,0,32)!=32||!Equal(tag,h.Hash))throw new InvalidDataException("Backup authentication failed. No data was restored from this object."); }
                f.Position=0; var iv=new byte[16]; f.Read(iv,0,16);
                // Limits the decryptor to Length-48 bytes, i.e. without the IV or the tag.
                // Example: a 1000-byte file gives 952 ciphertext bytes.
                using(var limited=new LimitedStream(f,f.Length-48))
                using(var a=Cipher(iv))
                using(var decrypted=new CryptoStream(limited,a.CreateDecryptor(),CryptoStreamMode.Read)) Copy(decrypted,output,token);
            }
        }
        /// <summary>
        /// Accepts only 64 lowercase hex characters, the length of a SHA-256 hex string. Uppercase
        /// is rejected.
        /// </summary>
        public string ObjectPath(string hash){ if(hash==null||hash.Length!=64||hash.Any(c=>!"0123456789abcdef".Contains(c)))throw new InvalidDataException("Invalid object identifier."); return Data.Safe(Root,"objects\\"+hash); }
        /// <summary>
        /// Decodes the object into a SHA-256 sink that discards the output. entry.Path appears only
        /// in the error message.
        /// </summary>
        public void VerifyObject(Entry entry,CancellationToken token){
            using(var h=SHA256.Create())
            using(var sink=new CryptoStream(Stream.Null,h,CryptoStreamMode.Write)){ ReadEncoded(ObjectPath(entry.Hash),sink,token); sink.FlushFinalBlock(); if(Data.Hex(h.Hash)!=entry.Hash)throw new InvalidDataException("File checksum mismatch: "+entry.Path); }
        }
        public Snapshot Load(string filename,string validationRoot){
            var path=Data.Safe(Root,"snapshots\\"+filename);
            // Caps the stored file at 64 MiB. Backup caps the raw metadata at 60 MiB before
            // encoding.
            if(new FileInfo(path).Length>64L*1024*1024)throw new InvalidDataException("Snapshot is too large.");
            using(var m=new MemoryStream()) { ReadEncoded(path,m,CancellationToken.None); var s=Data.Decode<Snapshot>(m.ToArray()); if(s==null||s.Format!=1||s.Files==null||s.Directories==null)throw new InvalidDataException("Invalid snapshot.");
                // Every path goes through Data.Safe against validationRoot and every hash through
                // ObjectPath. Negative sizes and paths that repeat ignoring case are rejected.
                var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach(var e in s.Files){ Data.Safe(validationRoot,e.Path); ObjectPath(e.Hash); if(e.Bytes<0||!seen.Add(e.Path))throw new InvalidDataException("Invalid or duplicate file path."); } foreach(var d in s.Directories)Data.Safe(validationRoot,d); return s; }
        }
        /// <summary>
        /// Names begin with yyyyMMdd-HHmmss, so a descending sort lists the newest first.
        /// </summary>
        public List<string> Snapshots(){ return Directory.GetFiles(Path.Combine(Root,"snapshots"),"*.atlas").Select(Path.GetFileName).OrderByDescending(s=>s).ToList(); }
        public string Backup(IEnumerable<string> paths,Action<string> log,CancellationToken token){
            // Paths are made absolute, then duplicates are removed ignoring case. An empty list
            // throws.
            var roots=paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToList(); if(roots.Count==0)throw new InvalidOperationException("Choose at least one folder.");
            // A drive root is detected by comparing the trimmed path with its trimmed path root,
            // e.g. "D:\" becomes "D:", which equals "D:". The vault and a source may not contain
            // each other in either direction.
            foreach(var r in roots){ Data.NoLinks(r); var trimmed=r.TrimEnd('\\'); if(trimmed==Path.GetPathRoot(r).TrimEnd('\\'))throw new InvalidOperationException("Choose your personal folders, not an entire drive. Disk imaging is not included."); if(!Directory.Exists(r))throw new DirectoryNotFoundException(r); if(Data.Under(Root,r)||Data.Under(r,Root))throw new InvalidOperationException("Source and backup folders must be separate and must not contain one another."); }
            // Drops any root that Data.Under places inside another selected root, so its files are
            // not walked twice.
            roots=roots.Where(p=>!roots.Any(q=>p!=q&&Data.Under(p,q))).ToList();
            var s=new Snapshot{CreatedUtc=DateTime.UtcNow.ToString("o"),Sources=roots};
            int created=0,reused=0;
            // Held with FileShare.None for the whole walk, so a second open of this lock file
            // fails while a backup runs.
            using(var busy=new FileStream(Path.Combine(Root,"operation.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)) {
            for(int ri=0;ri<roots.Count;ri++){
                // The label is a two-digit index plus the folder name, e.g. "01-Documents". An
                // empty name leaves a trailing "-", and "Drive" is appended.
                string baseLabel=(ri+1).ToString("00")+"-"+new DirectoryInfo(roots[ri]).Name; if(baseLabel.EndsWith("-"))baseLabel+="Drive";
                // Depth-first walk using an explicit stack. Each pair holds the real path and the
                // label path stored in the snapshot.
                var stack=new Stack<Tuple<string,string>>(); stack.Push(Tuple.Create(roots[ri],baseLabel));
                while(stack.Count>0){
                    // Every visited directory is recorded, including empty ones, so Restore can
                    // recreate them.
                    token.ThrowIfCancellationRequested(); var cur=stack.Pop(); Data.NoLinks(cur.Item1); s.Directories.Add(cur.Item2);
                    // Reparse-point folders are logged as warnings and not descended into.
                    foreach(var dir in Directory.GetDirectories(cur.Item1)) { var attr=File.GetAttributes(dir); if((attr&FileAttributes.ReparsePoint)!=0)s.Warnings.Add("Linked or cloud folder excluded: "+dir); else stack.Push(Tuple.Create(dir,cur.Item2+"\\"+Path.GetFileName(dir))); }
                    foreach(var file in Directory.GetFiles(cur.Item1)) {
                        token.ThrowIfCancellationRequested(); var attrs=File.GetAttributes(file);
                        if((attrs&FileAttributes.ReparsePoint)!=0){s.Warnings.Add("Linked or cloud file excluded: "+file);continue;}
                        // An EFS-encrypted file aborts the whole backup instead of being skipped.
                        if((attrs&FileAttributes.Encrypted)!=0)throw new IOException("EFS-encrypted source requires a separate export: "+file);
                        Data.NoLinks(file); log("Reading "+file);
                        var row=new Entry{Path=cur.Item2+"\\"+Path.GetFileName(file),Ticks=File.GetLastWriteTimeUtc(file).Ticks};
                        // A fresh GUID name per file. The finally block removes it if it still
                        // exists after a failure.
                        string tmp=Path.Combine(Root,"objects",Guid.NewGuid().ToString("N")+".partial");
                        try{
                            using(var input=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read)) {
                                // The hash is read from the same open stream, which is then
                                // rewound for encoding. FileShare.Read blocks writers while it is
                                // open.
                                row.Bytes=input.Length; row.Hash=Data.Hash(input); input.Position=0;
                                var obj=ObjectPath(row.Hash);
                                // An existing object is decoded and re-hashed rather than assumed
                                // correct.
                                if(File.Exists(obj)){ VerifyObject(row,token); reused++; }
                                else { WriteEncoded(input,tmp,token);
                                    // The encoded temp file is decoded and hashed again. A
                                    // mismatch with the earlier hash means the bytes differed
                                    // between the two reads.
                                    using(var h=SHA256.Create()) using(var sink=new CryptoStream(Stream.Null,h,CryptoStreamMode.Write)){ ReadEncoded(tmp,sink,token); sink.FlushFinalBlock(); if(Data.Hex(h.Hash)!=row.Hash)throw new IOException("Source changed while reading: "+file); }
                                    // The object gets its final name only after that check passes.
                                    File.Move(tmp,obj); created++; }
                            }
                            s.Files.Add(row); if(s.Files.Count>1000000)throw new IOException("This preview supports up to one million files per snapshot.");
                        }finally{ if(File.Exists(tmp))File.Delete(tmp); }
                    }
                }
            }
            // A UTC timestamp plus 8 GUID hex characters, e.g. "20240101-120000-1a2b3c4d.atlas" in
            // shape.
            string name=DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,8)+ ".atlas";
            string final=Path.Combine(Root,"snapshots",name), partial=final+".partial";
            // Cancellation is checked before the move, so a cancelled run leaves no snapshot file,
            // while objects already stored remain.
            try{ var raw=Data.Encode(s); if(raw.Length>60L*1024*1024)throw new IOException("Snapshot metadata exceeds this preview limit. Split the folders into separate vaults."); using(var input=new MemoryStream(raw))WriteEncoded(input,partial,token); token.ThrowIfCancellationRequested(); File.Move(partial,final); }
            finally{ if(File.Exists(partial))File.Delete(partial); }
            log("Saved "+s.Files.Count+" files. New objects: "+created+"; reused: "+reused+"; exclusions: "+s.Warnings.Count+".");
            foreach(var w in s.Warnings)log(w); return name;
            }
        }
        public void Verify(string name,Action<string> log,CancellationToken token){
            // The "validation" folder under Root serves only as the base for the path checks in
            // Load.
            var s=Load(name,Path.Combine(Root,"validation"));
            // Each distinct hash is checked once, and the log names the first path that uses it.
            foreach(var e in s.Files.GroupBy(e=>e.Hash).Select(g=>g.First())){ token.ThrowIfCancellationRequested(); VerifyObject(e,token); log("Verified "+e.Path); }
            log("Snapshot verified: "+s.Files.Count+" files; "+s.Warnings.Count+" recorded exclusions.");
        }
        public string Restore(string name,string destination,Action<string> log,CancellationToken token){
            destination=Path.GetFullPath(destination); Data.NoLinks(destination);
            // The destination and the vault may not contain each other.
            if(Data.Under(destination,Root)||Data.Under(Root,destination))throw new IOException("Choose a restore destination separate from the backup vault.");
            // Paths are validated against the real destination, and every object is checked before
            // any file is written.
            var s=Load(name,destination); Verify(name,log,token);
            string output=Path.Combine(destination,"Atlas-Restore-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,6));
            // The incomplete marker is written first and deleted only after the complete marker
            // exists, so an interrupted restore leaves it in place.
            Directory.CreateDirectory(output); Data.Atomic(Path.Combine(output,"ATLAS-RESTORE-INCOMPLETE.txt"),Encoding.UTF8.GetBytes("Restore is incomplete until ATLAS-RESTORE-COMPLETE.txt exists. Do not discard your backup."));
            foreach(var d in s.Directories)Directory.CreateDirectory(Data.Safe(output,d));
            // Each file is decoded to a .atlas-partial name, its length and hash are checked, then
            // it is moved into place. The stored time is applied only if it lies within DateTime's
            // range.
            foreach(var e in s.Files){ token.ThrowIfCancellationRequested(); var target=Data.Safe(output,e.Path); Directory.CreateDirectory(Path.GetDirectoryName(target)); var tmp=target+".atlas-partial"; using(var o=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write)){ ReadEncoded(ObjectPath(e.Hash),o,token); o.Flush(true); } if(new FileInfo(tmp).Length!=e.Bytes||Data.HashFile(tmp)!=e.Hash)throw new IOException("Restored file failed verification."); File.Move(tmp,target); if(e.Ticks>=DateTime.MinValue.Ticks&&e.Ticks<=DateTime.MaxValue.Ticks)File.SetLastWriteTimeUtc(target,new DateTime(e.Ticks,DateTimeKind.Utc)); log("Restored "+e.Path); }
            Data.Atomic(Path.Combine(output,"ATLAS-RESTORE-COMPLETE.txt"),Encoding.UTF8.GetBytes("File restore completed and verified. Source exclusions: "+s.Warnings.Count+Environment.NewLine+string.Join(Environment.NewLine,s.Warnings)));
            File.Delete(Path.Combine(output,"ATLAS-RESTORE-INCOMPLETE.txt"));
            return output;
        }
        /// <summary>
        /// Zeroes the key in place. Stored files are left untouched.
        /// </summary>
        public void Dispose(){ if(key!=null)Array.Clear(key,0,key.Length); }
    }
    /// <summary>
    /// A forward-only read wrapper that returns at most the given length, then 0, and supports no
    /// seeking or writing.
    /// </summary>
    sealed class LimitedStream : Stream {
        Stream inner; long remaining;
        public LimitedStream(Stream s,long length){ inner=s; remaining=length; }
        /// <summary>
        /// Each read is clamped to the remaining count, which decreases by the bytes actually
        /// returned.
        /// </summary>
        public override int Read(byte[] b,int o,int n){ if(remaining==0)return 0; int x=inner.Read(b,o,(int)Math.Min(n,remaining)); remaining-=x; return x; }
        public override bool CanRead{get{return true;}} public override bool CanSeek{get{return false;}} public override bool CanWrite{get{return false;}} public override long Length{get{throw new NotSupportedException();}}
        public override long Position{get{throw new NotSupportedException();}set{throw new NotSupportedException();}} public override void Flush(){} public override long Seek(long o,SeekOrigin s){throw new NotSupportedException();}
        public override void SetLength(long v){throw new NotSupportedException();} public override void Write(byte[] b,int o,int n){throw new NotSupportedException();}
    }
}
