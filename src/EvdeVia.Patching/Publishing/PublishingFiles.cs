/*
 * File helpers for publishing: a check that configured roots neither coincide nor nest, a sharded
 * chunk path per hash, writes that go through a temporary file and never overwrite, and
 * size-capped reads of metadata files.
 */
using System.Security.Cryptography;namespace EvdeVia.Patching;
internal static class PublishingFiles{
 internal static void RequireSeparateRoots(params string[] roots){
  // Every pair is checked once; equal roots or one inside the other, compared without case, are
  // rejected.
  for(int i=0;i<roots.Length;i++)for(int j=i+1;j<roots.Length;j++){
   string a=Path.TrimEndingDirectorySeparator(Path.GetFullPath(roots[i])),b=Path.TrimEndingDirectorySeparator(Path.GetFullPath(roots[j]));
   // The trailing separator stops "/data/store2" counting as inside "/data/store".
   string ap=Path.EndsInDirectorySeparator(a)?a:a+Path.DirectorySeparatorChar,bp=Path.EndsInDirectorySeparator(b)?b:b+Path.DirectorySeparatorChar;
   if(a.Equals(b,StringComparison.OrdinalIgnoreCase)||a.StartsWith(bp,StringComparison.OrdinalIgnoreCase)||b.StartsWith(ap,StringComparison.OrdinalIgnoreCase))
    throw new InvalidDataException("Source, public store, and private state directories must be separate.");}}
 /// <summary>
 /// The hash is validated before slicing; "ab12" maps to "chunks/ab/ab12.bin".
 /// </summary>
 internal static string ChunkPath(string root,string hash){ManifestCodec.ValidateHash(hash);return PathPolicy.Resolve(root,$"chunks/{hash[..2]}/{hash}.bin");}
 internal static async Task WriteImmutableAsync(string destination,ReadOnlyMemory<byte> data,CancellationToken token){
  Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
  // A unique temporary name in the same directory lets the later move land in place.
  string temp=destination+"."+Guid.NewGuid().ToString("N")+".tmp";
  try{
   await using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,FileOptions.WriteThrough|FileOptions.Asynchronous)){
   await stream.WriteAsync(data,token);stream.Flush(true);}
   // Overwrite is false, so an existing destination makes this throw; the finally removes the
   // leftover temporary file.
   File.Move(temp,destination,false);}
  finally{if(File.Exists(temp))File.Delete(temp);}}
 internal static async Task<byte[]> ReadBoundedAsync(string path,int limit,CancellationToken token){
  if(new FileInfo(path).Length>limit)throw new InvalidDataException("Metadata file exceeds its size limit.");
  await using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,65536,FileOptions.SequentialScan|FileOptions.Asynchronous);
  using var output=new MemoryStream();var buffer=new byte[65536];int n;
  // Each read asks for at most one byte past the limit, so growth after the length check is
  // caught: with limit 10 and 10 bytes held, one more byte throws.
  while((n=await stream.ReadAsync(buffer.AsMemory(0,(int)Math.Min(buffer.Length,limit-output.Length+1)),token))>0){if(output.Length+n>limit)throw new InvalidDataException("Metadata file exceeds its size limit.");output.Write(buffer,0,n);}
  return output.ToArray();}
}
