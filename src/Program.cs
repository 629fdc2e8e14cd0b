using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Atlas {
 /// <summary>
 /// Main routes the command-line arguments to one of six modes: self-test, an off-screen preview
 /// render, a scheduled run, silent or confirmed uninstall, or the normal window. Every mode first
 /// checks the installed .NET Framework release from the registry. With two or more arguments, any
 /// failure is written to args[1] plus ".error.txt" instead of being shown in a dialog. Uninstall
 /// removes the per-user shortcut and the registry entry, then hands deletion of the executable to
 /// a delayed PowerShell process.
 /// </summary>
 public static class Program {
  [DllImport("user32.dll", EntryPoint="SetThreadDpiAwarenessContext")]
  static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);

  [STAThread]
  public static int Main(string[] args){
   // The "96dpi" flag can appear in any position and changes the DPI awareness of the main thread
   // only.
   try{AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling",false);AppContext.SetSwitch("Switch.System.IO.BlockLongPaths",false);if(args.Contains("96dpi"))SetThreadDpiAwarenessContext(new IntPtr(-1));
   // A missing key or a Release value below 528040 shows the runtime notice and returns exit code
   // 1 before any form is created.
   using(var framework=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full")){if(framework==null||Convert.ToInt32(framework.GetValue("Release",0))<528040){MessageBox.Show("TorriVio Atlas requires Microsoft .NET Framework 4.8 or later. Install it from Microsoft, then open Atlas again.","Microsoft runtime required");return 1;}}
   Application.EnableVisualStyles();
   Application.SetCompatibleTextRenderingDefault(false);
   Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
   // This handler covers every mode, including --preview, whenever more than one argument is
   // given.
   Application.ThreadException += delegate(object s,System.Threading.ThreadExceptionEventArgs e){if(args.Length>1){File.WriteAllText(args[1]+".error.txt",e.Exception.ToString());Environment.Exit(1);}MessageBox.Show(e.Exception.Message,"Atlas could not finish");};
   if(args.Length>1&&args[0]=="--self-test"){Tests.Run(args[1]);return 0;}
   // args[2] defaults to 0 and args[3] selects the light theme. Width and height from args[4] and
   // args[5] are applied only when six or more arguments are present, and MinimumSize is cleared
   // so small sizes are kept. DoEvents lets the shown form process pending messages before Preview
   // runs.
   if(args.Length>1&&args[0]=="--preview"){using(var form=new MainForm(true)){form.Show();if(args.Length>5){form.MinimumSize=System.Drawing.Size.Empty;form.Size=new System.Drawing.Size(int.Parse(args[4]),int.Parse(args[5]));}Application.DoEvents();form.Preview(args[1],args.Length>2?int.Parse(args[2]):0,args.Length>3&&args[3]=="light");form.Hide();}return 0;}
   // Because Contains matches any position, --scheduled takes priority over both uninstall flags.
   if(args.Contains("--scheduled"))return Schedules.Execute();
   if(args.Contains("--uninstall-silent")){Uninstall(true);return 0;}
   if(args.Contains("--uninstall")){Uninstall(false);return 0;}
   Application.Run(new MainForm(false));return 0;
  }catch(Exception ex){if(args.Length>1)File.WriteAllText(args[1]+".error.txt",ex.ToString());else MessageBox.Show(ex.Message,"TorriVio Atlas");return 1;}}

  static void Uninstall(bool silent){
   var root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","TorriVio Atlas");
   var installed=Path.Combine(root,"Atlas.exe");
   // The exception reaches Main's catch block, so the user sees its message or it is written to
   // the error file.
   if(!string.Equals(Path.GetFullPath(Application.ExecutablePath),Path.GetFullPath(installed),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Use Windows Installed apps to uninstall the installed edition.");
   if(!silent&&MessageBox.Show("Remove TorriVio Atlas for this Windows account? Your backup vaults, restored files and settings will be kept.","Uninstall Atlas",MessageBoxButtons.OKCancel)!=DialogResult.OK)return;
   if(File.Exists(Schedules.PlanFile))Schedules.Remove();
   var menu=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"TorriVio Atlas");
   var shortcut=Path.Combine(menu,"Atlas.lnk");if(File.Exists(shortcut))File.Delete(shortcut);
   if(Directory.Exists(menu)&&Directory.GetFileSystemEntries(menu).Length==0)Directory.Delete(menu);
   // Passing false means a missing key does not throw.
   Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\TorriVioAtlas",false);
   // Single quotes are doubled for PowerShell literals. The 3-second sleep gives this process time
   // to exit, because a running executable cannot be deleted. The root folder is removed only when
   // it is empty.
   string script="Start-Sleep -Seconds 3; Remove-Item -LiteralPath '"+installed.Replace("'","''")+"' -ErrorAction SilentlyContinue; if((Test-Path -LiteralPath '"+root.Replace("'","''")+"') -and @(Get-ChildItem -LiteralPath '"+root.Replace("'","''")+"' -Force).Count -eq 0){Remove-Item -LiteralPath '"+root.Replace("'","''")+"'}";
   var powershell=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),@"WindowsPowerShell\v1.0\powershell.exe");
   // EncodedCommand takes Base64 of UTF-16LE text, which avoids quoting problems on the command
   // line.
   Process.Start(new ProcessStartInfo(powershell,"-NoProfile -NonInteractive -EncodedCommand "+Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script))){UseShellExecute=false,CreateNoWindow=true});
  }
 }
}
