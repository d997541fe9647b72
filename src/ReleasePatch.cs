/*
 * Applies or rolls back a patch that is embedded in its own assembly as a zip resource, against an
 * installed application directory. Apply first checks that no listed process runs from that
 * directory and that the installed build id matches the manifest. It then verifies every listed
 * file's SHA-256, stages the new contents in a work folder and copies current files aside before
 * swapping them in through Set. After the swap it runs the program's self-test. On any failure,
 * the catch block restores the swapped files in reverse order and the install record. Main finds
 * the directory from arguments, registered install locations or a folder dialog, then runs Apply
 * behind a status window.
 */
using System; using System.IO; using System.IO.Compression; using System.Security.Cryptography; using System.Collections.Generic; using System.Diagnostics; using System.Text; using System.Reflection; using System.Windows.Forms; using System.Drawing; using System.Linq; using System.Threading;
using System.Web.Script.Serialization;
public class ReleasePatch {
 static JavaScriptSerializer json=new JavaScriptSerializer();
 /// <summary>
 /// before lists every hash accepted as pre-patch content. A null hash stands for an absent file,
 /// because Hash returns null for missing paths, so a null after means the patch deletes the file.
 /// </summary>
 public class Entry {public string path;public string[] before;public string after;}
 public class Manifest {public string base_build,target_build,patch_id;public Entry[] files;}
 /// <summary>
 /// Returns lowercase hex without dashes, so results compare directly with manifest strings; null
 /// doubles as "file absent".
 /// </summary>
 static string Hash(string p){if(!File.Exists(p))return null;using(FileStream s=File.OpenRead(p))using(SHA256 x=SHA256.Create())return BitConverter.ToString(x.ComputeHash(s)).Replace("-","").ToLowerInvariant();}
 /// <summary>
 /// Rooted paths and paths that resolve outside root are rejected. The trailing separator keeps a
 /// sibling such as "C:\app2" from passing as a child of "C:\app".
 /// </summary>
 static string Child(string root,string rel){string r=Path.GetFullPath(Path.Combine(root,rel));if(Path.IsPathRooted(rel)||!r.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("补丁路径校验失败");return r;}
 /// <summary>
 /// Parses a UTF-8 JSON file into a loose dictionary; indexing a missing key throws, which aborts
 /// the caller.
 /// </summary>
 static Dictionary<string,object> Read(string p){return json.Deserialize<Dictionary<string,object>>(File.ReadAllText(p,Encoding.UTF8));}
 static bool Accepted(string value,string[] values){return Array.IndexOf(values,value)>=0;}
/// <summary>
/// A process whose main module path cannot be read aborts the run rather than being assumed
/// harmless. Any process whose executable lies under app aborts as well; the trailing backslash
/// keeps a sibling folder from matching.
/// </summary>
static void Closed(string app){foreach(string n in new[]{"StzbAttendance","StzbWorker","StzbDesktop"})foreach(Process p in Process.GetProcessesByName(n))using(p){string f;try{f=p.MainModule.FileName;}catch{throw new Exception("请先退出奇点小助手及采集窗口，再运行补丁。");}if(f.StartsWith(app.TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase))throw new Exception("请先退出此目录的奇点小助手，不用关闭游戏。");}}
 /// <summary>
 /// A null source deletes the target. Otherwise the source is copied to a sibling temp file that
 /// then replaces or becomes the target in one step. A leftover temp file from an earlier run stops
 /// the call instead of being overwritten.
 /// </summary>
 static void Set(string source,string target){if(source==null){if(File.Exists(target))File.Delete(target);return;}Directory.CreateDirectory(Path.GetDirectoryName(target));string t=target+".release-patch-tmp";if(File.Exists(t))throw new Exception("发现未完成的临时文件，请联系管理员："+t);File.Copy(source,t);try{if(File.Exists(target))File.Replace(t,target,null);else File.Move(t,target);}finally{if(File.Exists(t))File.Delete(t);}}
 /// <summary>
 /// Runs the executable with a fresh temporary data directory and waits up to 150000 ms (2.5
 /// minutes), killing it on timeout. Success needs exit code 0 and ok true in self-test.json.
 /// </summary>
 static void SelfTest(string app){string d=Path.Combine(Path.GetTempPath(),"qidian-release-check-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(d);try{using(Process p=Process.Start(new ProcessStartInfo(Child(app,"StzbAttendance.exe"),"--self-test --data-dir \""+d+"\""){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=app})){if(!p.WaitForExit(150000)){p.Kill();p.WaitForExit();throw new Exception("程序自检超时");}if(p.ExitCode!=0)throw new Exception("程序自检失败");}if(!Convert.ToBoolean(Read(Path.Combine(d,"self-test.json"))["ok"]))throw new Exception("程序自检未通过");}finally{try{Directory.Delete(d,true);}catch{}}}
 /// <summary>
 /// A rollback requires the installed build to equal target_build; an install requires base_build.
 /// </summary>
 public static void Apply(string app,bool rollback,Action<string> progress){app=Path.GetFullPath(app);Closed(app);using(Stream z=Assembly.GetExecutingAssembly().GetManifestResourceStream("patch.zip"))using(ZipArchive a=new ZipArchive(z,ZipArchiveMode.Read)){Manifest m;using(StreamReader r=new StreamReader(a.GetEntry("manifest.json").Open(),Encoding.UTF8))m=json.Deserialize<Manifest>(r.ReadToEnd());string build=Convert.ToString(Read(Child(app,"_internal/build-info.json"))["build_id"]);if(build!=(rollback?m.target_build:m.base_build))throw new Exception("版本不匹配。此补丁适用于 "+m.base_build+"，其他版本请使用官网完整安装包。");
// complete.json is written only at the end of a successful install, so its presence marks a backup
// that is usable for rollback.
string backup=Child(app,"patch-backups/"+m.patch_id),completeFile=Child(backup,"complete.json");if(rollback&&!File.Exists(completeFile))throw new Exception("没有完整的回退备份。");
// originals maps each path to its pre-patch hash: on rollback it is loaded from complete.json, on
// install it is filled during verification.
if(!rollback&&Directory.Exists(backup))throw new Exception("此补丁已有备份记录，请勿重复安装。");var originals=rollback?json.Deserialize<Dictionary<string,string>>(File.ReadAllText(completeFile,Encoding.UTF8)):new Dictionary<string,string>();string recordPath=null;string recordText=null;string newRecord=null;byte[] recordBytes=null;byte[] newRecordBytes=null;
string locate=Child(app,"install-location.json"),record=Child(backup,"installed-record.json");
// The external install record is optional. When present, its install_dir must be app's parent,
// e.g. app C:\x\app with install_dir C:\x.
if(File.Exists(locate)){
 string dir=Path.GetFullPath(Convert.ToString(Read(locate)["install_dir"]));
 if(!string.Equals(Path.GetDirectoryName(app.TrimEnd(Path.DirectorySeparatorChar)),dir.TrimEnd('\\'),StringComparison.OrdinalIgnoreCase))throw new Exception("安装目录登记不匹配，请使用完整安装包。");
 // The text is kept to detect a concurrent change before writing, and the raw bytes to restore the
 // file exactly.
 recordPath=Child(dir,"installed.json");recordText=File.ReadAllText(recordPath,Encoding.UTF8);recordBytes=File.ReadAllBytes(recordPath);var current=json.Deserialize<Dictionary<string,object>>(recordText);
 if(!string.Equals(Path.GetFullPath(Convert.ToString(current["executable"])),Child(app,"StzbAttendance.exe"),StringComparison.OrdinalIgnoreCase)||Convert.ToString(current["build_id"])!=(rollback?m.target_build:m.base_build))throw new Exception("当前版本登记不匹配，请使用完整安装包。");
 // On rollback the new record is the copy saved at install time and must carry base_build and the
 // same executable. On install it is the current record with build_id set to target_build.
 if(rollback){newRecord=File.ReadAllText(record,Encoding.UTF8);newRecordBytes=File.ReadAllBytes(record);var old=json.Deserialize<Dictionary<string,object>>(newRecord);if(Convert.ToString(old["build_id"])!=m.base_build||Convert.ToString(old["executable"])!=Convert.ToString(current["executable"]))throw new Exception("安装登记备份不匹配。");}else{current["build_id"]=m.target_build;newRecord=json.Serialize(current);newRecordBytes=Encoding.UTF8.GetBytes(newRecord);} }
bool recordSaved=false;
var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);progress("正在校验版本和程序文件…");
foreach(Entry e in m.files){
 // Besides Child's containment check, only _internal/, THIRD_PARTY/ or a fixed set of top-level
 // names pass, any ".." is refused, and duplicate paths are rejected case-insensitively.
 if(!names.Add(e.path)||(!e.path.StartsWith("_internal/",StringComparison.Ordinal)&&!e.path.StartsWith("THIRD_PARTY/",StringComparison.Ordinal)&&e.path!="StzbAttendance.exe"&&e.path!="StzbWorker.exe"&&e.path!="第三方组件说明.txt"&&e.path!="客户使用条款.txt")||e.path.IndexOf("..",StringComparison.Ordinal)>=0)throw new Exception("非程序文件不能进入补丁");string t=Child(app,e.path),h=Hash(t);
 // Opening the file exclusively and closing it at once fails if another process holds it, before
 // anything is changed.
 if(rollback?h!=e.after:!Accepted(h,e.before))throw new Exception("文件版本不匹配，未修改程序："+e.path);if(File.Exists(t))using(FileStream s=new FileStream(t,FileMode.Open,FileAccess.ReadWrite,FileShare.None)){}
 // On rollback the backup copy must hash to the recorded original, and that original must be one
 // of the accepted before hashes.
 if(rollback){if(!originals.ContainsKey(e.path)||!Accepted(originals[e.path],e.before)||Hash(Child(backup,e.path))!=originals[e.path])throw new Exception("回退备份校验失败："+e.path);}else originals[e.path]=h;}
// rollbackFiles holds only files already swapped, so recovery touches nothing else. originalHash
// records whether each file existed, where null means recovery deletes it.
string work=Child(app,"patch-stage-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(work);var rollbackFiles=new List<Entry>();var originalHash=new Dictionary<string,string>();try{
 // The record is saved before any change; a later rollback reads this copy.
 if(recordPath!=null&&!rollback){Directory.CreateDirectory(backup);File.WriteAllBytes(record,recordBytes);}
 foreach(Entry e in m.files){string expected=rollback?originals[e.path]:e.after,tmp=Child(work,e.path),bak=Child(backup,e.path);Directory.CreateDirectory(Path.GetDirectoryName(tmp));
 // When expected is null nothing is staged, so the Hash check below sees a missing file and
 // matches.
 if(expected!=null){if(rollback)File.Copy(Child(backup,e.path),tmp);else{var entry=a.GetEntry(e.path);if(entry==null)throw new Exception("缺少补丁文件");using(Stream input=entry.Open())using(FileStream output=File.Create(tmp))input.CopyTo(output);}}
 if(Hash(tmp)!=expected)throw new Exception("补丁校验失败："+e.path);
 // An install copies the current file into the backup folder, where a later rollback finds it. A
 // rollback copies it into the work folder as .current, which lasts only for this run.
 originalHash[e.path]=Hash(Child(app,e.path));string backupCurrent=rollback?tmp+".current":bak;Directory.CreateDirectory(Path.GetDirectoryName(backupCurrent));if(originalHash[e.path]!=null)File.Copy(Child(app,e.path),backupCurrent);}
 // The second check catches the program being started while files were staged.
 Closed(app);progress(rollback?"正在回退版本…":"正在更新程序…");
 // A file joins rollbackFiles only after its Set returns.
 foreach(Entry e in m.files){Set((rollback?originals[e.path]:e.after)==null?null:Child(work,e.path),Child(app,e.path));rollbackFiles.Add(e);}
 // A self-test failure throws into the catch, which undoes every swapped file.
 progress("正在自检，请稍候…");SelfTest(app);
 // recordSaved tells the catch block to write the original record bytes back.
 if(recordPath!=null){if(File.ReadAllText(recordPath,Encoding.UTF8)!=recordText)throw new Exception("安装登记已被其他进程修改，请重新检查。");string newRecordFile=Child(work,"installed-record.new");File.WriteAllBytes(newRecordFile,newRecordBytes);Set(newRecordFile,recordPath);recordSaved=true;}
 // Renaming complete.json makes a second rollback fail the check near the start of Apply.
 if(rollback)File.Move(completeFile,completeFile+".rolled-back-"+DateTime.UtcNow.Ticks);else File.WriteAllText(completeFile,json.Serialize(originals),Encoding.UTF8);
}catch(Exception exception){var problems=new List<string>();rollbackFiles.Reverse();if(recordSaved)try{var restore=Child(work,"installed-record.restore");File.WriteAllBytes(restore,recordBytes);Set(restore,recordPath);}catch{problems.Add("installed.json");}foreach(Entry e in rollbackFiles)try{Set(originalHash[e.path]==null?null:(rollback?Child(work,e.path)+".current":Child(backup,e.path)),Child(app,e.path));}catch{problems.Add(e.path);}if(problems.Count>0)throw new Exception("恢复部分文件失败，请保留备份并联系管理员："+backup+"；"+String.Join(",",problems.ToArray()),exception);throw new Exception("更新未完成，已改动文件已恢复。"+exception.Message,exception);}finally{try{Directory.Delete(work,true);}catch{}}}}
 /// <summary>
 /// Returns 0 on success, 1 on error and 2 on cancel. Without --app-dir, detection uses a directory
 /// only when the two registration folders yield exactly one distinct root. In silent mode a
 /// directory that cannot be found is an error.
 /// </summary>
 [STAThread]public static int Main(string[] args){Application.EnableVisualStyles();bool silent=Array.IndexOf(args,"--silent")>=0,rollback=Array.IndexOf(args,"--rollback")>=0;try{string app=null;int i=Array.IndexOf(args,"--app-dir");if(i>=0)app=args[i+1];if(app==null){var matches=new List<string>();foreach(string folder in new[]{"StzbAttendance","StzbAttendanceSecond"}){string lf=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),folder+"/install-location.json");if(File.Exists(lf)){string dir=Convert.ToString(Read(lf)["install_dir"]);string record=Path.Combine(dir,"installed.json");if(File.Exists(record)){string root=Path.GetDirectoryName(Convert.ToString(Read(record)["executable"]));if(!matches.Contains(root))matches.Add(root);}}}if(matches.Count==1)app=matches[0];}if(app==null){if(silent)throw new Exception("请指定 --app-dir");using(var dialog=new FolderBrowserDialog()){dialog.Description="请选择要更新的同盟程序目录（含 StzbAttendance.exe），不要选择 Data";if(dialog.ShowDialog()!=DialogResult.OK)return 2;app=dialog.SelectedPath;}}if(!silent&&MessageBox.Show((rollback?"回退本次更新？":"安装累计更新补丁？")+"\n请先退出奇点小助手，不用关闭游戏。\n数据库、授权码和设置将保留。\n\n"+app,"奇点小助手",MessageBoxButtons.OKCancel)!=DialogResult.OK)return 2;
 // Apply runs on the UI thread, so the progress callback pumps messages to repaint the label. The
 // window is shown only when not silent.
 using(Form wait=new Form()){wait.Text="奇点小助手 · 版本更新";wait.Width=500;wait.Height=150;wait.ControlBox=false;wait.StartPosition=FormStartPosition.CenterScreen;Label status=new Label();status.Dock=DockStyle.Fill;status.TextAlign=ContentAlignment.MiddleCenter;wait.Controls.Add(status);if(!silent)wait.Show();Apply(app,rollback,s=>{status.Text=s;Application.DoEvents();});wait.Close();}if(!silent)MessageBox.Show(rollback?"已回退，请从原快捷方式启动。":"更新完成，请从原快捷方式启动。","奇点小助手");return 0;}catch(Exception error){Console.Error.WriteLine(error.ToString());if(!silent)MessageBox.Show(error.Message,"更新未完成",MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;}}
}
