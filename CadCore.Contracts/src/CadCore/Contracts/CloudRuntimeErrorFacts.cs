/*
 * Maps a runtime error code and exception type to a short Chinese explanation, returning null when
 * the code is not recognized, and declares a simple code-and-message error shape.
 */
using System; namespace CadCore.Contracts {
public sealed class CloudError { public string Code { get; set; } public string Message { get; set; } }
public static class CloudRuntimeErrorFacts {
 public static string Describe(string code,string exceptionType){
  if(code!=null&&code.StartsWith("AUTOCAD_",StringComparison.Ordinal)){
   // Drops the 8-character AUTOCAD_ prefix; the rest must be 1 to 56 ASCII letters, digits or
   // underscores, or null is returned, e.g. AUTOCAD_WasErased gives the status WasErased.
   string status=code.Substring(8);
   if(status.Length==0||status.Length>56)return null;
   foreach(char c in status)if(!((c>='A'&&c<='Z')||(c>='a'&&c<='z')||(c>='0'&&c<='9')||c=='_'))return null;
   string text;
   switch(status){
    case "OnLockedLayer":text="目标对象所在图层已锁定。";break;
    case "LockViolation":text="文档或对象锁定条件未满足。";break;
    case "NotOpenForWrite":text="目标对象未以写入方式打开。";break;
    case "NotOpenForRead":text="目标对象未以读取方式打开。";break;
    case "WasErased":text="目标对象已被删除。";break;
    case "WrongDatabase":text="目标对象不属于本次操作的数据库。";break;
    case "InvalidInput":text="CAD拒绝了无效输入。";break;
    case "NullObjectId":case "NullObjectPointer":text="目标对象标识或指针为空。";break;
    case "NoActiveTransactions":text="操作时没有活动事务。";break;
    case "GeneralModelingFailure":text="CAD几何建模操作失败。";break;
    case "OutOfMemory":text="CAD报告内存不足。";break;
    // Well-formed but unlisted statuses still get a generic text, and the status itself is echoed
    // in the result.
    default:text="CAD操作失败，请结合错误码、命令和阶段定位。";break;}
   return "CAD状态："+status+"；"+text;
  }
  // Apart from AUTOCAD_ codes, only DOTNET_EXCEPTION is described; the exception type is matched
  // by exact full name, and unmatched types get a generic text that leaves out the original
  // message.
  if(code!="DOTNET_EXCEPTION")return null;
  switch(exceptionType){
   case "System.NullReferenceException":return "代码访问了空对象引用。";
   case "System.IndexOutOfRangeException":case "System.ArgumentOutOfRangeException":return "访问的索引或参数超出允许范围。";
   case "System.ArgumentNullException":return "必需参数为空。";
   case "System.ArgumentException":return "参数不满足操作要求。";
   case "System.InvalidOperationException":return "当前程序或对象状态不支持此操作。";
   case "System.ObjectDisposedException":return "代码访问了已释放的对象。";
   case "System.IO.FileNotFoundException":return "操作依赖的文件不存在。";
   case "System.IO.DirectoryNotFoundException":return "操作依赖的目录不存在。";
   case "System.UnauthorizedAccessException":return "操作所需的访问权限不足。";
   case "System.IO.IOException":return "文件读写操作失败。";
   case "System.FormatException":return "数据格式无法解析。";
   case "System.OverflowException":return "数值超过目标类型范围。";
   case "System.OutOfMemoryException":return "程序可用内存不足。";
   case "System.TimeoutException":return "操作等待超过规定时间。";
   case "System.Runtime.InteropServices.COMException":return "调用外部程序的COM接口失败。";
   case "System.Net.Http.HttpRequestException":return "HTTP请求未能完成。";
   default:return "命令发生未处理的程序错误；原始消息已省略，可按类型和指纹定位。";
  }
 }
}}
