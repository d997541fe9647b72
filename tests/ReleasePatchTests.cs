/*
 * Tests that the built ReleasePatch.exe, run under mono in silent mode, patches, rolls back or
 * refuses a fresh copy of stubs/app, checking file hashes against stubs/patch/manifest.json. The
 * constructor gives each test its own temp folder holding a copy of the app, and Dispose deletes
 * it. Run starts the patcher and returns its exit code and stderr. Register writes an install
 * record and location files so the patcher can find the app without --app-dir.
 */
using System; using System.IO; using System.Linq; using System.Diagnostics; using System.Security.Cryptography; using System.Text.Json; using System.Text.Json.Nodes;
using Xunit;
// Runs the built ReleasePatch.exe under mono with --silent on fresh copies of stubs/app.
public class ReleasePatchTests : IDisposable {
 /// <summary>
 /// If the test output directory is tests/bin/Debug/net8.0, Bin is tests/bin/Debug and Root is
 /// three levels above it; Run reuses Bin's last segment, Debug here, to find src/bin/Debug/net48.
 /// </summary>
 static readonly string Bin=Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,"..")),Root=Path.GetFullPath(Path.Combine(Bin,"../../.."));
 static readonly JsonNode Manifest=JsonNode.Parse(File.ReadAllText(Path.Combine(Root,"stubs/patch/manifest.json")));
 /// <summary>
 /// Each entry under "files" has a "path", an "after" hash and a "before" array, of which only the
 /// first hash is checked.
 /// </summary>
 static readonly string Base=(string)Manifest["base_build"],Target=(string)Manifest["target_build"],PatchId=(string)Manifest["patch_id"];
 readonly string temp=Path.Combine(Path.GetTempPath(),"release-patch-test-"+Guid.NewGuid().ToString("N")),app;
 public ReleasePatchTests(){app=Path.Combine(temp,"app");Copy();}
 /// <summary>
 /// Deleting temp first lets Refused call Copy again and start each case from an untouched app.
 /// </summary>
 void Copy(){if(Directory.Exists(temp))Directory.Delete(temp,true);foreach(string f in Directory.GetFiles(Path.Combine(Root,"stubs/app"),"*",SearchOption.AllDirectories)){string t=Path.Combine(app,Path.GetRelativePath(Path.Combine(Root,"stubs/app"),f));Directory.CreateDirectory(Path.GetDirectoryName(t));File.Copy(f,t);}}
 public void Dispose(){Directory.Delete(temp,true);}
 static string Hash(string p){return File.Exists(p)?Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(p))).ToLowerInvariant():null;}
 /// <summary>
 /// Directories hash to null, so they appear as the path with nothing after it. Sorting makes two
 /// snapshots of the same tree compare equal.
 /// </summary>
 static string State(string dir){return string.Join("\n",Directory.GetFileSystemEntries(dir,"*",SearchOption.AllDirectories).OrderBy(p=>p).Select(p=>p+" "+Hash(p)));}
 void Files(Func<JsonNode,string> expected){foreach(JsonNode e in Manifest["files"].AsArray())Assert.Equal(expected(e),Hash(Path.Combine(app,(string)e["path"])));}
 (int code,string error) Run(string home,params string[] args){
  // Each argument is added separately, so paths with spaces are passed whole.
  var start=new ProcessStartInfo("mono"){RedirectStandardError=true};start.ArgumentList.Add(Path.Combine(Root,"src/bin",Path.GetFileName(Bin),"net48/ReleasePatch.exe"));start.ArgumentList.Add("--silent");foreach(string a in args)start.ArgumentList.Add(a);
  // Removing XDG_DATA_HOME makes the data folder default to HOME/.local/share, where Register
  // writes install-location.json. A null home leaves the environment inherited.
  if(home!=null){start.Environment["HOME"]=home;start.Environment.Remove("XDG_DATA_HOME");}
  // Stderr is read to the end before WaitForExit, so the child cannot block on a full pipe.
  using(Process p=Process.Start(start)){string error=p.StandardError.ReadToEnd();p.WaitForExit();return (p.ExitCode,error);}}
 string Register(string build){string record=Path.Combine(temp,"installed.json"),locate=JsonSerializer.Serialize(new{install_dir=temp});
  // The location file in the app points back to temp, where the installed.json record sits.
  File.WriteAllText(record,JsonSerializer.Serialize(new{executable=Path.Combine(app,"StzbAttendance.exe"),build_id=build,channel="stable"}));File.WriteAllText(Path.Combine(app,"install-location.json"),locate);
  string home=Path.Combine(temp,"home");Directory.CreateDirectory(Path.Combine(home,".local/share/StzbAttendance"));File.WriteAllText(Path.Combine(home,".local/share/StzbAttendance/install-location.json"),locate);return record;}

 [Fact] public void InstallBringsEveryFileToItsAfterHashAndKeepsABackup(){
  Assert.Equal(0,Run(null,"--app-dir",app).code);Files(e=>(string)e["after"]);
  foreach(JsonNode e in Manifest["files"].AsArray())Assert.Equal((string)e["before"][0],Hash(Path.Combine(app,"patch-backups",PatchId,(string)e["path"])));
  Assert.True(File.Exists(Path.Combine(app,"patch-backups",PatchId,"complete.json")));}

 [Fact] public void RollbackRestoresTheBaseFilesOnce(){
  Assert.Equal(0,Run(null,"--app-dir",app).code);Assert.Equal(0,Run(null,"--app-dir",app,"--rollback").code);Files(e=>(string)e["before"][0]);
  // Rollback renames complete.json with a rolled-back suffix, so a second rollback finds no
  // finished install and exits 1.
  string backup=Path.Combine(app,"patch-backups",PatchId);Assert.False(File.Exists(Path.Combine(backup,"complete.json")));Assert.Single(Directory.GetFiles(backup,"complete.json.rolled-back-*"));
  Assert.Equal(1,Run(null,"--app-dir",app,"--rollback").code);}

 [Fact] public void FindsTheOneRegisteredInstallAndUpdatesItsRecord(){
  string record=Register(Base),home=Path.Combine(temp,"home"),original=File.ReadAllText(record);
  Assert.Equal(0,Run(home).code);Files(e=>(string)e["after"]);
  JsonNode saved=JsonNode.Parse(File.ReadAllText(record));Assert.Equal(Target,(string)saved["build_id"]);Assert.Equal("stable",(string)saved["channel"]);
  // Rollback must restore the record's text byte for byte, not just its build_id.
  Assert.Equal(0,Run(home,"--rollback").code);Files(e=>(string)e["before"][0]);Assert.Equal(original,File.ReadAllText(record));
  // Without the location file the install cannot be found, and the error points the user to
  // --app-dir.
  Directory.Delete(Path.Combine(home,".local"),true);var none=Run(home);Assert.Equal(1,none.code);Assert.Contains("--app-dir",none.error);}

 /// <summary>
 /// A refusal must exit 1 with the given message and leave every file and folder under temp exactly
 /// as it was.
 /// </summary>
 void Refused(Action change,string message){Copy();change();string before=State(temp);var run=Run(null,"--app-dir",app);Assert.Equal(1,run.code);Assert.Contains(message,run.error);Assert.Equal(before,State(temp));}
 [Fact] public void RefusesAnotherBuildAChangedFileARepeatAndAStaleRecord(){
  Refused(()=>File.WriteAllText(Path.Combine(app,"_internal/build-info.json"),"{\"build_id\": \"2026.1.1\"}"),"版本不匹配");
  Refused(()=>File.AppendAllText(Path.Combine(app,"THIRD_PARTY/old-component.txt"),"edited"),"文件版本不匹配");
  // An existing backup folder for this patch id counts as a repeat install.
  Refused(()=>Directory.CreateDirectory(Path.Combine(app,"patch-backups",PatchId)),"请勿重复安装");
  Refused(()=>Register("2026.1.1"),"当前版本登记不匹配");}

 [Fact] public void RestoresEveryFileWhenTheSelfTestCannotRun(){
  // Without the executable the self-test cannot run, so every patched file must be put back.
  File.Delete(Path.Combine(app,"StzbAttendance.exe"));var run=Run(null,"--app-dir",app);
  Assert.Equal(1,run.code);Assert.Contains("已改动文件已恢复",run.error);Files(e=>(string)e["before"][0]);}
}
