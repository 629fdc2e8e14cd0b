/*
 * Saves a daily backup plan, registers it with the Windows Task Scheduler, and carries it out when
 * the program starts with --scheduled. Create checks the vault and password and builds the plan,
 * Register validates it and writes it to PlanFile before registering the task, and Execute later
 * reads PlanFile and passes it to RunPlan. Validate runs at each of these steps, so a plan that no
 * longer matches the disk is refused at run time too. Each outcome is written as text to
 * ResultFile.
 */
using System; using System.Collections.Concurrent; using System.Collections.Generic; using System.Globalization; using System.IO; using System.IO.Compression; using System.Linq; using System.Security.Cryptography; using System.Text; using System.Threading; using System.Windows.Forms;
namespace Atlas{
 public static class Schedules{
  public static byte[] Entropy=Encoding.UTF8.GetBytes("FenraVia.Atlas.Schedule.v1");
  public static string PlanFile{get{return Path.Combine(Settings.Folder,"schedule.json");}}
  public static string ResultFile{get{return Path.Combine(Settings.Folder,"schedule-result.txt");}}
  /// <summary>
  /// The current user's SID is part of the name, so each Windows account gets its own task, and
  /// Remove can find it again.
  /// </summary>
  static string TaskName{get{return "TorriVioAtlas-"+System.Security.Principal.WindowsIdentity.GetCurrent().User.Value;}}

  public static void Validate(BackupSchedule plan){
   // The format hh\:mm needs two digits on each side of the colon: "07:30" passes, and "7:30" is
   // refused. A plan may have 1 to 100 sources.
   if(plan==null || plan.Sources==null || plan.Sources.Length==0 || plan.Sources.Length>100 || !TimeSpan.TryParseExact(plan.Time,@"hh\:mm",null,out TimeSpan _)) throw new InvalidDataException("Choose sources and a daily time in HH:mm format.");
   Data.NoLinks(plan.Vault);
   foreach(string s in plan.Sources){
    Data.NoLinks(s); if(!Directory.Exists(s) || Data.Under(plan.Vault,s) || Data.Under(s,plan.Vault))throw new IOException("Scheduled sources and vault must exist and remain separate.");
   }
   string cfg=Path.Combine(plan.Vault,"atlas-vault.json");Data.NoLinks(cfg);
   // ConfigHash ties the plan to the vault that existed when it was created, so a different drive
   // mounted at the same path fails here.
   if(!File.Exists(cfg) || !string.Equals(Data.HashFile(cfg),plan.ConfigHash,StringComparison.OrdinalIgnoreCase))throw new IOException("The saved backup drive is missing or its vault identity changed. Reconnect the original drive.");
  }
  public static BackupSchedule Create(string[] sources,string vault,string password,string time,bool savePassword){
   // Opening the vault with the given password checks the password before anything is saved.
   using(Vault proof=new Vault(vault,password,false,false)){
    if(proof.Snapshots().Count==0)throw new InvalidOperationException("Complete and verify a manual backup before scheduling this vault.");
    if(proof.Info.Encrypted&&!savePassword)throw new InvalidOperationException("Encrypted scheduled backups require your permission to save the password protected for this Windows account.");
    BackupSchedule p=new BackupSchedule{Sources=sources,Vault=Path.GetFullPath(vault),ConfigHash=Data.HashFile(Path.Combine(vault,"atlas-vault.json")),Time=time};
    // The password is stored only for encrypted vaults. It is protected for the current Windows
    // user, with Entropy as extra input, so RunPlan can unprotect it only under the same account.
    if(proof.Info.Encrypted) p.ProtectedPassword=Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password),Entropy,DataProtectionScope.CurrentUser));
    Validate(p);return p;
   }
  }
  public static void Register(BackupSchedule plan){
   Validate(plan);Directory.CreateDirectory(Settings.Folder);
   // The old plan bytes are kept so that the catch block can restore them if registering the task
   // fails.
   byte[] old=File.Exists(PlanFile)?File.ReadAllBytes(PlanFile):null;
   string n=PlanFile+".new";File.WriteAllBytes(n,Data.Encode(plan));
   // File.Replace swaps in the complete new file, so a failed write leaves the old plan in place.
   if(File.Exists(PlanFile)) File.Replace(n,PlanFile,null); else File.Move(n,PlanFile);
   try{
    dynamic svc=Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));svc.Connect();
    dynamic td=svc.NewTask(0);td.RegistrationInfo.Description="TorriVio Atlas daily file backup, requested by the signed-in user.";
    td.Principal.UserId=System.Security.Principal.WindowsIdentity.GetCurrent().User.Value;td.Principal.LogonType=3;td.Principal.RunLevel=0;
    td.Settings.Enabled=true;td.Settings.StartWhenAvailable=true;td.Settings.DisallowStartIfOnBatteries=true;td.Settings.StopIfGoingOnBatteries=false;td.Settings.MultipleInstances=2;
    td.Settings.ExecutionTimeLimit="PT12H";td.Settings.WakeToRun=false;
    // Type 2 with DaysInterval 1 makes a daily trigger. For example, a Time of "07:30" gives
    // today's date at 07:30:00, and the task repeats daily from then.
    dynamic trig=td.Triggers.Create(2);trig.DaysInterval=1;trig.StartBoundary=DateTime.Today.Add(TimeSpan.Parse(plan.Time)).ToString("yyyy-MM-ddTHH:mm:ss",CultureInfo.InvariantCulture);
    dynamic act=td.Actions.Create(0);act.Path=Application.ExecutablePath;act.Arguments="--scheduled";act.WorkingDirectory=Path.GetDirectoryName(Application.ExecutablePath);
    svc.GetFolder(@"\").RegisterTaskDefinition(TaskName,td,6,null,null,3,null);
   }catch{if(old!=null)File.WriteAllBytes(PlanFile,old);else File.Delete(PlanFile);throw;}
  }
  public static void Remove(){
   dynamic svc=Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));svc.Connect();
   // 0x80070002 means "file not found". A missing task is treated as already removed, so the plan
   // file is still deleted.
   try{svc.GetFolder(@"\").DeleteTask(TaskName,0);}catch(System.Runtime.InteropServices.COMException ex){if(ex.HResult!=unchecked((int)0x80070002))throw;}
   if(File.Exists(PlanFile))File.Delete(PlanFile);
  }
  internal static void RunPlan(BackupSchedule p,string resultFile){
   // An unencrypted vault is opened with an empty password.
   Validate(p);string password="";
   if(!string.IsNullOrEmpty(p.ProtectedPassword)){
    byte[] material=ProtectedData.Unprotect(Convert.FromBase64String(p.ProtectedPassword),Entropy,DataProtectionScope.CurrentUser);
    // The decrypted bytes are cleared once they have been turned into a string.
    try{password=Encoding.UTF8.GetString(material);}finally{Array.Clear(material,0,material.Length);}
   }
   using(var v=new Vault(p.Vault,password,false,false)){
    string snap=v.Backup(p.Sources,s=>{},CancellationToken.None);v.Verify(snap,s=>{},CancellationToken.None);
    // The new snapshot is loaded into a "validation" folder in the vault. Its warnings list the
    // items that were left out, and they go into the result text.
    var result=v.Load(snap,Path.Combine(p.Vault,"validation"));
    File.WriteAllText(resultFile,DateTime.Now+"\r\nBackup verified: "+snap+"\r\nExcluded linked/cloud items: "+result.Warnings.Count+"\r\n"+string.Join("\r\n",result.Warnings));
   }
  }
  public static int Execute(){
   Directory.CreateDirectory(Settings.Folder);
   try{
    // A plan larger than 1 MiB is refused before it is decoded. A missing PlanFile throws here and
    // ends in the catch below.
    if(new FileInfo(PlanFile).Length>1048576)throw new InvalidDataException("Schedule file too large.");
    RunPlan(Data.Decode<BackupSchedule>(File.ReadAllBytes(PlanFile)),ResultFile);return 0;
   }catch(Exception ex){File.WriteAllText(ResultFile,DateTime.Now+"\r\nBackup did not finish.\r\n"+ex.Message);return 1;}
  }
 }
}
