/*
 * Data shapes for the update flow: manifest fields, a base64 payload paired with its signature,
 * and the plan handed to the update helper.
 */
using System.Security.Cryptography; using System.Text;
namespace AllaZo;
public sealed record UpdateManifest(string Channel,string Version,string Url,string Sha256,long Size,string Published,string Expires);
public sealed record SignedUpdate(string Payload,string Signature);
public sealed class UpdatePlan{public string Target{get;set;}="";public int ParentPid{get;set;}public long ParentStarted{get;set;}public bool Probe{get;set;}public bool FailProbe{get;set;}}
