/*
 * Validates and renders the diagnostic context attached to a security report. Valid checks a
 * context against one of two shapes chosen by the runtime flag. Runtime failures must carry
 * HResult, the exception chain and the plugin stack and no detection fields; other reports must
 * carry the detection fields and none of the runtime ones. Describe turns a context into a
 * multi-line Chinese summary, using Step and Reason to translate codes, while the private helpers
 * bound each field's length and character set.
 */
using System; using System.Collections.Generic; using System.Globalization;
namespace CadCore.Contracts {
public sealed class CloudDiagnosticContext { public string IncidentId { get; set; } public string SessionId { get; set; } public string OccurredUtc { get; set; } public string HostVersion { get; set; } public string RuntimeVersion { get; set; }
 public string CaptureSite { get; set; } public string CommandStep { get; set; } public string Breadcrumbs { get; set; } public string DocumentState { get; set; } public string HResult { get; set; } public string FailureReasonCode { get; set; }
 public string ExceptionChain { get; set; } public string PluginStack { get; set; } public string Detection { get; set; } public string FirstDetectionOperation { get; set; } public string FirstDetectionUtc { get; set; } public int Version { get; set; } = 1; }
public static class CloudDiagnosticFacts {
 public static bool Valid(CloudDiagnosticContext c,bool runtime){
  // A missing context passes, so reports without diagnostics remain valid.
  if(c==null)return true;
  if(c.Version!=1||!Hex(c.IncidentId,32)||!Hex(c.SessionId,32)||!Time(c.OccurredUtc)||!Token(c.HostVersion,64)||!Token(c.RuntimeVersion,64))return false;
  // CaptureSite must be one of three fixed values and CommandStep one of the values IsStep lists;
  // Breadcrumbs may span lines but DocumentState may not.
  if((c.CaptureSite!="command-boundary"&&c.CaptureSite!="handled-warning"&&c.CaptureSite!="local-guard")||
   !IsStep(c.CommandStep)||!Text(c.Breadcrumbs,768,true)||!Text(c.DocumentState,256,false))return false;
  // Non-runtime shape: all runtime fields must be null, and Detection, FirstDetectionOperation and
  // FirstDetectionUtc are required.
  if(!runtime)return c.HResult==null&&c.FailureReasonCode==null&&c.ExceptionChain==null&&c.PluginStack==null&&
   Token(c.Detection,160)&&Token(c.FirstDetectionOperation,64)&&Time(c.FirstDetectionUtc);
  // Runtime shape: HResult must be exactly 8 hex digits, FailureReasonCode may be absent but if
  // present must be a code Reason knows, and the detection fields must be null.
  return Hex(c.HResult,8)&&Text(c.ExceptionChain,768,true)&&Text(c.PluginStack,2048,true)&&
   (c.FailureReasonCode==null||Reason(c.FailureReasonCode)!=null)&&c.Detection==null&&
   c.FirstDetectionOperation==null&&c.FirstDetectionUtc==null;
 }
 public static bool IsStep(string value){return value=="command-dispatch"||value=="compute-response"||value=="input-validation"||value=="write-validation"||value=="command-prepare"||value=="compute-request"||value=="document-closed"||value=="handled-warning"||value=="document-lock"||value=="command-action"||value=="document-switched"||value=="local-guard";}
 public static string Describe(CloudDiagnosticContext c){
  if(c==null)return "此旧记录未采集详细上下文，无法补回当时的调用位置与现场状态。";
  System.Text.StringBuilder text=new System.Text.StringBuilder();
  // Fields are appended as given without validation; any capture site other than local-guard or
  // handled-warning gets the label for the outer command catch.
  text.Append("发生时间（UTC）：").Append(c.OccurredUtc).Append("    事件编号：").Append(c.IncidentId).AppendLine()
   .Append("宿主：").Append(c.HostVersion).Append("    CLR：").Append(c.RuntimeVersion).Append("    会话：").Append(c.SessionId).AppendLine()
   .Append("捕获入口：").Append(c.CaptureSite=="local-guard"?"本地检测":c.CaptureSite=="handled-warning"?"内部已处理的错误提示":"命令外层捕获").Append("    当前步骤：").Append(Step(c.CommandStep)).Append("（").Append(c.CommandStep).Append("）").AppendLine()
   .Append("步骤记录：").Append(c.Breadcrumbs).AppendLine()
   .Append("绘图状态：").Append(c.DocumentState);
  // The runtime block is added only when HResult is set; an unknown or missing FailureReasonCode
  // falls back to a generic hint to use the call site, step and exception chain.
  if(c.HResult!=null)text.AppendLine().Append("HResult：0x").Append(c.HResult).AppendLine()
   .Append("具体检查：").Append(Reason(c.FailureReasonCode)??"此异常没有匹配到已登记的业务检查，请结合调用位置、步骤和异常链定位。").AppendLine()
   .Append("异常链（类型|HResult）：").Append(c.ExceptionChain).AppendLine()
   .Append("调用位置（模块MVID|方法Token|IL偏移|类型.方法）：").Append(c.PluginStack);
  // The prefixes latched-block; and first-detection; select a label saying the block was carried
  // over or hit for the first time; any other value is labelled as submitted by the client, and
  // the raw value follows.
  if(c.Detection!=null)text.AppendLine().Append("检测事实：").Append(c.Detection.StartsWith("latched-block;",StringComparison.Ordinal)?"此前已命中检测，本次沿用阻止状态；本次未重新检测。 ":c.Detection.StartsWith("first-detection;",StringComparison.Ordinal)?"首次命中检测。 ":"客户端提交的检测事实。 ").Append(c.Detection)
   .AppendLine().Append("首次检测：").Append(c.FirstDetectionUtc).Append("    首次操作：").Append(c.FirstDetectionOperation);
  return text.ToString();
 }
 /// <summary>
 /// Unknown steps are returned unchanged, so Describe still shows the raw code.
 /// </summary>
 public static string Step(string step){switch(step){case "command-dispatch":return "命令入口校验";case "command-prepare":return "执行前准备";case "document-lock":return "取得文档锁";case "command-action":return "功能执行";case "compute-request":return "请求计算或等待返回";case "compute-response":return "计算已返回，检查结果或配置";case "input-validation":return "输入或活动图纸检查未通过";case "write-validation":return "写图前检查";case "document-closed":return "发起图纸关闭";case "document-switched":return "切换到其他图纸";case "handled-warning":return "内部错误提示";case "local-guard":return "本地运行环境检查";default:return step;}}
 /// <summary>
 /// Returns null for any unlisted code, which Valid treats as invalid and Describe replaces with a
 /// generic hint.
 /// </summary>
 public static string Reason(string code){switch(code){
  case "compute-timeout":return "计算超时，本批次未写入。";
  case "compute-invalid":return "连接失败或计算结果无效，本批次未写入。";
  case "settings-invalid":return "设置验证失败，请重新打开设置。";
  case "pbzk-result-invalid":return "PBZK 结果无效，本批次未写入。";
  case "pbzk-open-profile":return "PBZK 需要闭合轮廓：直线至少 3 个顶点，含圆弧至少 2 个顶点。";
  case "qxs-dimension-failed":return "QXS 标注生成失败，原片与当前组输出已回滚。";
  case "qxs-group-count":return "QXS 组数不匹配。";case "qxs-group-invalid":return "QXS 组响应无效。";case "qxs-face-invalid":return "QXS 面响应无效。";case "qxs-coordinate-invalid":return "QXS 面坐标无效。";case "qxs-segment-invalid":return "QXS 线段或图层响应无效。";case "qxs-seal-selection":return "QXS 封堵结果与已确认选择不一致。";
  case "command-overlap":return "已有命令正在执行。";case "missing-input-scope":return "缺少本次输入监听范围。";case "write-lock-or-transaction":return "写图前须持有文档锁且尚未开启绘图事务。";case "transaction-active":return "当前操作前必须结束绘图事务。";case "wrong-active-database":return "当前绘图数据库不是发起数据库。";case "active-document-changed":return "当前图纸已变化，请在目标图纸重新执行命令。";
  default:return null;}}
 /// <summary>
 /// Accepts at most 40 characters that end in Z and parse as a DateTimeOffset under the invariant
 /// culture.
 /// </summary>
 private static bool Time(string s){DateTimeOffset value;return s!=null&&s.Length<=40&&s.EndsWith("Z",StringComparison.Ordinal)&&DateTimeOffset.TryParse(s,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out value);}
 private static bool Hex(string s,int n){if(s==null||s.Length!=n)return false;foreach(char c in s)if(!((c>='0'&&c<='9')||(c>='a'&&c<='f')||(c>='A'&&c<='F')))return false;return true;}
 /// <summary>
 /// Same rules as Text without line breaks, except that the empty string is rejected.
 /// </summary>
 private static bool Token(string s,int n){return Text(s,n,false)&&s.Length>0;}
 /// <summary>
 /// Allows up to n characters drawn from ASCII letters, digits, space and . _ - + | = : ;, plus
 /// newline when lines is true; null or any other character, including non-ASCII, fails.
 /// </summary>
 private static bool Text(string s,int n,bool lines){if(s==null||s.Length>n)return false;foreach(char c in s)if(!((c>='a'&&c<='z')||(c>='A'&&c<='Z')||(c>='0'&&c<='9')||c=='.'||c=='_'||c=='-'||c=='+'||c=='|'||c=='='||c==':'||c==';'||c==' '||(lines&&c=='\n')))return false;return true;}
}}
