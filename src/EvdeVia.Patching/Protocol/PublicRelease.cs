/*
 * Turns a manifest, or a stored receipt, into a BuildPackage. Both entry points validate through
 * ManifestSource, which supplies ValidatedData, and FromValidated then takes the payload hash and
 * bytes from that and builds a JSON channel pointer aimed at the manifest.
 */
using System.Text.Json;
namespace EvdeVia.Patching;
public sealed record PublicRelease(BuildManifest Manifest,string ManifestHash,byte[] ManifestBytes,byte[] ChannelBytes,string PublicStoreDirectory);
public sealed record MirrorResult(int UploadedBlocks,long UploadedBytes,int PresentBlocks,string? Warning=null);
public static class PublisherPackage {
 public static BuildPackage Create(BuildManifest manifest) {
  // The manifest is serialized and validated again, so the package's bytes and hash come from the
  // validated payload.
  var receipt=ManifestCodec.Serialize(manifest);var validated=ManifestSource.ValidateAndAttach(receipt,manifest.GameId);return FromValidated(validated);}
 public static BuildPackage FromReceipt(byte[] receipt,string gameId)=>FromValidated(ManifestSource.DeserializeReceipt(receipt,gameId));
 private static BuildPackage FromValidated(BuildManifest manifest){
  // The null-forgiving access relies on the validation step having attached data; with hash "ab12"
  // the pointer path is "manifests/ab12.json".
  var data=manifest.ValidatedData!;string hash=data.PayloadHash;var channel=new ChannelPointer{GameId=manifest.GameId,BuildId=manifest.BuildId,ManifestPath="manifests/"+hash+".json",ManifestSha256=hash};
  return new BuildPackage{Manifest=manifest,ManifestBytes=data.Payload.ToArray(),ReceiptBytes=ManifestSource.SerializeReceipt(manifest),ManifestHash=hash,ChannelBytes=JsonSerializer.SerializeToUtf8Bytes(channel,ManifestCodec.JsonOptions)}; }
}
