/*
 * Builds a canonical byte string from an auth or compute request, its device proof and an
 * authorization value. Auth and Compute each begin the text through Start, which writes a fixed
 * header line, the request kind, the proof fields and the authorization. Each method then appends
 * its request fields in a fixed order through Add. Every value is length-prefixed, so the field
 * order and the difference between null and empty are part of the output, and any reordering
 * changes the bytes.
 */
using System; using System.Globalization; using System.Text;
namespace CadCore.Contracts {
public static class CloudDeviceProofMessages {
 /// <summary>
 /// Module and Action are lower-cased with the invariant culture, so differently cased names give
 /// the same bytes; Compute does not lower-case them.
 /// </summary>
 public static byte[] Auth(CloudAuthRequest request,string authorization){if(request==null)throw new ArgumentNullException("request");StringBuilder text=Start("auth",request.DeviceProof,authorization);
  Add(text,request.ProtocolVersion);Add(text,request.Module==null?null:request.Module.ToLowerInvariant());Add(text,request.Action==null?null:request.Action.ToLowerInvariant());
  Add(text,request.ActivationCode);Add(text,request.Account);Add(text,request.Password);Add(text,request.RefreshToken);
  Add(text,request.DeviceId);Add(text,request.BindingGeneration);Add(text,request.ClientVersion);Add(text,request.IntegrityPolicy);Add(text,request.PluginSha256);Add(text,request.ContractsSha256);
  // The scope count is written first, -1 for a null array and 0 for an empty one, so a missing
  // list and an empty list encode differently.
  Add(text,request.Scopes==null?-1:request.Scopes.Length);if(request.Scopes!=null)foreach(string scope in request.Scopes)Add(text,scope);
  Add(text,request.RequestId);Add(text,request.ExpectedRevision);Add(text,request.DevicePublicKey);
  // A 0 or 1 flag records whether the envelope is present, and its twelve fields follow only after
  // a 1.
  CloudDataEnvelope envelope=request.DataEnvelope;Add(text,envelope==null?0:1);if(envelope!=null){Add(text,envelope.Version);Add(text,envelope.MemberId);Add(text,envelope.DeviceId);Add(text,envelope.Revision);Add(text,envelope.RequestId);Add(text,envelope.IssuedAt);Add(text,envelope.ExpiresAt);Add(text,envelope.KeyVersion);Add(text,envelope.WrappedKey);Add(text,envelope.Nonce);Add(text,envelope.Ciphertext);Add(text,envelope.Tag);}
  // Optional sections are written only when present and begin with a versioned tag such as
  // resource-v1, so a request without a section produces no bytes for it.
  if(request.ResourceId!=null){Add(text,"resource-v1");Add(text,request.ResourceId);}
  if(request.SecurityReport!=null){
   Add(text,"security-report-v1");Add(text,request.SecurityReport.Code);Add(text,request.SecurityReport.Operation);
   // The runtime-error block is written when any one of its five fields is set; then all five are
   // written, with absent ones encoded as null.
   if(request.SecurityReport.RuntimeErrorCode!=null||request.SecurityReport.Stage!=null||request.SecurityReport.ExceptionType!=null||request.SecurityReport.Fingerprint!=null||request.SecurityReport.Message!=null){
    Add(text,"runtime-error-v1");Add(text,request.SecurityReport.RuntimeErrorCode);Add(text,request.SecurityReport.Stage);Add(text,request.SecurityReport.ExceptionType);Add(text,request.SecurityReport.Fingerprint);Add(text,request.SecurityReport.Message);
   }
   CloudDiagnosticContext context=request.SecurityReport.DiagnosticContext;
   if(context!=null){
    Add(text,"diagnostic-context-v1");Add(text,context.Version);Add(text,context.IncidentId);Add(text,context.SessionId);
    Add(text,context.OccurredUtc);Add(text,context.HostVersion);Add(text,context.RuntimeVersion);Add(text,context.CaptureSite);
    Add(text,context.CommandStep);Add(text,context.Breadcrumbs);Add(text,context.DocumentState);Add(text,context.HResult);
    Add(text,context.ExceptionChain);Add(text,context.PluginStack);Add(text,context.FailureReasonCode);
    Add(text,context.Detection);Add(text,context.FirstDetectionOperation);Add(text,context.FirstDetectionUtc);
   }
  }
  // The encoder writes no byte-order mark and throws on invalid UTF-16, such as a lone surrogate,
  // instead of substituting characters.
  return new UTF8Encoding(false,true).GetBytes(text.ToString());
 }
 public static byte[] Compute(CloudComputeRequest request,string authorization){if(request==null)throw new ArgumentNullException("request");StringBuilder text=Start("compute",request.DeviceProof,authorization);
  Add(text,request.ProtocolVersion);Add(text,request.Module);Add(text,request.Action);Add(text,request.SchemaVersion);Add(text,request.AlgorithmVersion);
  Add(text,request.RequestId);Add(text,request.BatchId);Add(text,request.InputDigest);Add(text,request.InputJson);
  if(request.Configuration!=null){Add(text,"configuration-v1");Add(text,request.Configuration.Owner);Add(text,request.Configuration.Json);Add(text,request.Configuration.Digest);}
  return new UTF8Encoding(false,true).GetBytes(text.ToString());}
 private static StringBuilder Start(string kind,CloudDeviceProof proof,string authorization){if(proof==null)throw new ArgumentNullException("proof");StringBuilder text=new StringBuilder("CAD-DEVICE-PROOF-V1\n");Add(text,kind);Add(text,proof.Version);Add(text,proof.DeviceId);Add(text,proof.PublicKey);Add(text,proof.IssuedAt);Add(text,proof.Nonce);Add(text,authorization);return text;}
 private static void Add(StringBuilder text,long value){Add(text,value.ToString(CultureInfo.InvariantCulture));}
 /// <summary>
 /// Each value becomes its character count, a colon, the text and a newline, so "ab" gives 2:ab and
 /// null gives -1: with nothing after it; the count is in UTF-16 characters, not bytes.
 /// </summary>
 private static void Add(StringBuilder text,string value){if(value==null){text.Append("-1:\n");return;}text.Append(value.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(value).Append('\n');}
}}
