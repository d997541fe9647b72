// Stand-in for StzbAttendance.exe, the installed program that ReleasePatch patches, which can't be had
// here. It does only what the patcher calls: "--self-test --data-dir DIR" writes DIR/self-test.json,
// whose "ok" is true when _internal/build-info.json beside the exe reads as JSON with a build_id.
using System; using System.IO; using System.Collections.Generic; using System.Text;
using System.Web.Script.Serialization;
public class StzbAttendance {
 public static int Main(string[] args){int i=Array.IndexOf(args,"--data-dir");if(Array.IndexOf(args,"--self-test")<0||i<0)return 1;bool ok;try{var info=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"_internal/build-info.json"),Encoding.UTF8));ok=info!=null&&info.ContainsKey("build_id");}catch{ok=false;}File.WriteAllText(Path.Combine(args[i+1],"self-test.json"),"{\"ok\":"+(ok?"true":"false")+"}");return 0;}
}
