/*
 * Plain data shapes for security reporting: the report a client sends inside an auth request, and
 * an event record with counts, check results and client identity details.
 */
using System; namespace CadCore.Contracts {
 /// <summary>
 /// Auth in CloudDeviceProofMessages writes each of these eight fields into the auth proof text, so
 /// a field added here is left out of that text until Auth writes it too.
 /// </summary>
 public sealed class CloudSecurityReport { public string Code{get;set;}public string Operation{get;set;}public CloudDiagnosticContext DiagnosticContext{get;set;}public string RuntimeErrorCode{get;set;}public string Stage{get;set;}public string ExceptionType{get;set;}public string Fingerprint{get;set;}public string Message{get;set;}}
 public sealed class CloudSecurityEvent { public string Id{get;set;}public string FirstSeenUtc{get;set;}public string LastSeenUtc{get;set;}public int Count{get;set;}public string Code{get;set;}public string EventType{get;set;}public string Category{get;set;}public string Operation{get;set;}public CloudDiagnosticContext DiagnosticContext{get;set;}public string RuntimeErrorCode{get;set;}public string Stage{get;set;}public string ExceptionType{get;set;}public string Fingerprint{get;set;}public string Message{get;set;}public string Check{get;set;}public string Expected{get;set;}public string Observed{get;set;}public string Result{get;set;}public int StatusCode{get;set;}public string Source{get;set;}public string DeviceId{get;set;}public bool DeviceIdentityVerified{get;set;}public string SubmittedAccount{get;set;}public string CredentialHint{get;set;}public string ClientIp{get;set;}public string ClientVersion{get;set;}public string PluginSha256{get;set;}public string ContractsSha256{get;set;}public int RecentDistinctDevices{get;set;}}
}
