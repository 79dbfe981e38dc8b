/*
 * Plain mutable data holders for a deployment: configured roots for one game, a request naming a
 * job, a build and three path lists, and a status object whose Phase starts as "Idle".
 */
using System.Text.Json;
namespace EvdeVia.Patching;
public sealed class DeploymentOptions{public string GameId{get;set;}="";public string ShippingDirectory{get;set;}="";public string PublicStoreDirectory{get;set;}="";public string StateDirectory{get;set;}="";}
public sealed class DeploymentRequest{
 public string JobId{get;set;}="";public string BuildId{get;set;}="";public string? ExpectedBaselineManifestHash{get;set;}
 /// <summary>
 /// Each path list starts empty rather than null, so callers can append without a null check.
 /// </summary>
 public List<string> VerificationPaths{get;set;}=[];public List<string> ReusePaths{get;set;}=[];public List<string> RemovalPaths{get;set;}=[];}
/// <summary>
/// With no missing chunks reported, MissingChunks stays an empty list and MissingBytes stays zero.
/// </summary>
public sealed class DeploymentStatus{public string JobId{get;set;}="";public string Phase{get;set;}="Idle";public string? CurrentManifestHash{get;set;}public string? CurrentReceiptPath{get;set;}public string? PublishedManifestHash{get;set;}public string? TargetManifestHash{get;set;}public string? SeedManifestPath{get;set;}public List<ChunkReference> MissingChunks{get;set;}=[];public long MissingBytes{get;set;}public string? Message{get;set;}}
