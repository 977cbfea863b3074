/*
 * Fetches one fixed package in 64 KiB byte ranges, appends each range to a ".part" file, and keeps
 * the file only after its full length and SHA-256 match. Download runs the loop and takes the
 * range fetcher as a delegate, and Fetch is the network supplier it is given. Fetch checks each
 * response against the exact Content-Range before it returns the bytes. An existing target is
 * checked again rather than downloaded, and an existing partial file resumes from its current
 * length.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Globalization;

internal static class VerifiedDownload {
 internal const long Size=30856056L;
 internal const string Digest="154dde869951bbc7b7a9d476531de2cbd2275291018c51116db1c53491450757";
 internal const string Url="https://updates.example/assets/u1514.exe";
 internal const int Chunk=65536;

 internal static string Hash(string path){using(var file=File.OpenRead(path))using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(file)).Replace("-","").ToLowerInvariant();}
 /// <summary>
 /// The length is checked first, and because || short-circuits, a file of the wrong size is never
 /// hashed.
 /// </summary>
 internal static void Verify(string path,long size,string digest){if(new FileInfo(path).Length!=size||!string.Equals(Hash(path),digest,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Package integrity mismatch");}
 internal static void CheckRange(int status,string range,long length,long start,long end,long total){
  string expected=string.Format(CultureInfo.InvariantCulture,"bytes {0}-{1}/{2}",start,end,total);
  // Example: start 0, end 65535 and total 30856056 must come back as status 206, the header "bytes
  // 0-65535/30856056" and a length of 65536; a 200 full-body response or an unknown length of -1
  // fails.
  if(status!=206||range!=expected||length!=end-start+1)throw new InvalidDataException("Range response mismatch");
 }
 internal static byte[] Fetch(long start,long end,long total){
  var req=(HttpWebRequest)WebRequest.Create(Environment.GetEnvironmentVariable("UPDATE_URL")??Url);req.AddRange(start,end);req.AllowAutoRedirect=false;req.KeepAlive=false;req.Timeout=20000;req.ReadWriteTimeout=20000;req.UserAgent="TutuVerifiedUpdater/rc52";req.Headers[HttpRequestHeader.AcceptEncoding]="identity";
  using(var response=(HttpWebResponse)req.GetResponse()){
   CheckRange((int)response.StatusCode,response.Headers["Content-Range"],response.ContentLength,start,end,total);
   var bytes=new byte[end-start+1];
   // Read may return fewer bytes than asked for, so this loops; a stream that ends early throws
   // instead of returning a short chunk.
   using(var stream=response.GetResponseStream()){int read=0;while(read<bytes.Length){int n=stream.Read(bytes,read,bytes.Length-read);if(n==0)throw new EndOfStreamException();read+=n;}}
   return bytes;
  }
 }
 internal static string Download(string target,long size,string digest,Func<long,long,long,byte[]> fetch,Action<long> progress){
  Directory.CreateDirectory(Path.GetDirectoryName(target));if(File.Exists(target)){Verify(target,size,digest);return target;}
  string part=target+".part";var timer=System.Diagnostics.Stopwatch.StartNew();
  using(var stream=new FileStream(part,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){
   // Writing resumes at the end of the partial file, and those earlier bytes are not checked until
   // the final Verify.
   if(stream.Length>size)throw new InvalidDataException("Partial length mismatch");stream.Position=stream.Length;
   while(stream.Position<size){
    // The eight-minute limit counts from the start of this call and covers all chunks together.
    if(timer.Elapsed.TotalMinutes>8)throw new TimeoutException();
    // The last chunk is clipped to the package end: start 30801920 gives end 30856055, which is
    // 54136 bytes.
    long start=stream.Position;long end=Math.Min(size-1,start+Chunk-1);var bytes=fetch(start,end,size);if(bytes.LongLength!=end-start+1)throw new InvalidDataException("Partial response");
    stream.Write(bytes,0,bytes.Length);stream.Flush();progress(stream.Position);
   }
  }
  // If the check fails, the .part file is deleted so that the next attempt downloads it again, and
  // no target file is created.
  try{Verify(part,size,digest);}catch(InvalidDataException){File.Delete(part);throw;}File.Move(part,target);return target;
 }
 internal static string ProductionTarget(){
  string root=@"D:\TutuLiveLeadRadar\downloads";Directory.CreateDirectory(root);
  // Walks from the root up to the drive root and refuses to continue if any directory on the way
  // is a junction or symbolic link.
  for(var d=new DirectoryInfo(root);d!=null;d=d.Parent)if((d.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("Download directory identity needs verification");
  // The package size plus 32 MiB of headroom must be free on the drive.
  if(new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))).AvailableFreeSpace < Size+33554432)throw new IOException("Insufficient download space");
  return Path.Combine(root,"Tutu-Sales-rc52-154dde86.exe");
 }
}
