/*
 * The rules that the download jobs rest on, through VerifiedDownload's own methods: the exact range
 * check, the refusals of Download with a fetch that serves a small package from an array, and the
 * folder check of ProductionTarget in a temp working folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

public class DownloadRulesTests {
 /// <summary>
 /// The bytes i*7 cut to a byte make a repeating pattern, and the length of three Chunks less 100
 /// makes the package longer than two Chunks and shorter than three.
 /// </summary>
 static readonly byte[] Package=Enumerable.Range(0,3*VerifiedDownload.Chunk-100).Select(i=>(byte)(i*7)).ToArray();
 /// <summary>
 /// BitConverter gives uppercase hex pairs joined by dashes, so dropping the dashes leaves the
 /// plain uppercase SHA-256 hex of Package that Download is given as its expected digest.
 /// </summary>
 static readonly string Digest=BitConverter.ToString(SHA256.Create().ComputeHash(Package)).Replace("-","");
 /// <summary>
 /// This acts as the fetch: it returns bytes start through end inclusive and ignores total, so
 /// start 0 and end 9 give 10 bytes.
 /// </summary>
 static byte[] Serve(long start,long end,long total){return Package.Skip((int)start).Take((int)(end-start+1)).ToArray();}
 /// <summary>
 /// Each call makes a new empty temp folder, so one test's target and .part file can't affect
 /// another; the package file itself isn't created.
 /// </summary>
 static string Target(){var dir=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"));Directory.CreateDirectory(dir);return Path.Combine(dir,"package.exe");}

 /// <summary>
 /// The length 65536 equals 65535-0+1, and the status and Content-Range match the request exactly,
 /// so no exception is thrown.
 /// </summary>
 [Fact] public void CheckRangeAcceptsTheExactPartialResponse(){VerifiedDownload.CheckRange(206,"bytes 0-65535/30856056",65536,0,65535,30856056);}
 /// <summary>
 /// Each row breaks one rule: status 200 instead of 206, a total in the header one above the
 /// expected total, or a length of -1.
 /// </summary>
 [Theory,InlineData(200,"bytes 0-65535/30856056",65536L),InlineData(206,"bytes 0-65535/30856057",65536L),InlineData(206,"bytes 0-65535/30856056",-1L)]
 public void CheckRangeRefusesAnyOtherResponse(int status,string range,long length){Assert.Throws<InvalidDataException>(()=>VerifiedDownload.CheckRange(status,range,length,0,65535,30856056));}

 [Fact] public void DownloadRefusesAChangedPackageWithoutFetching(){
  // The target holds the full length with one flipped bit, so it fails the digest, and a call
  // count of zero shows that Download throws before any fetch.
  var target=Target();var changed=(byte[])Package.Clone();changed[5]^=1;File.WriteAllBytes(target,changed);int calls=0;
  Assert.Throws<InvalidDataException>(()=>VerifiedDownload.Download(target,Package.Length,Digest,(s,e,t)=>{calls++;return Serve(s,e,t);},r=>{}));
  Assert.Equal(0,calls);
 }
 [Fact] public void DownloadRefusesAShortChunkAndAnOverlongPart(){
  var target=Target();
  // The fetch returns one byte fewer than each requested range.
  Assert.Throws<InvalidDataException>(()=>VerifiedDownload.Download(target,Package.Length,Digest,(s,e,t)=>Serve(s,e-1,t),r=>{}));
  // A .part one byte longer than the package must be refused even when the fetch is correct.
  File.WriteAllBytes(target+".part",new byte[Package.Length+1]);
  Assert.Throws<InvalidDataException>(()=>VerifiedDownload.Download(target,Package.Length,Digest,Serve,r=>{}));
 }
 [Fact] public void DownloadDropsAPartThatFailsTheDigestSoTheNextAttemptGetsThePackage(){
  var target=Target();
  // Zero-filled ranges of the right length pass each range check, so the failure can come only
  // from the digest.
  Assert.Throws<InvalidDataException>(()=>VerifiedDownload.Download(target,Package.Length,Digest,(s,e,t)=>new byte[e-s+1],r=>{}));
  // Neither file is left, so the next call starts from nothing.
  Assert.False(File.Exists(target+".part"));Assert.False(File.Exists(target));
  Assert.Equal(target,VerifiedDownload.Download(target,Package.Length,Digest,Serve,r=>{}));Assert.Equal(Package,File.ReadAllBytes(target));
 }

 [Fact] public void ProductionTargetCreatesTheFolderAndRefusesALinkedOne(){
  // On a Unix file system the backslashes are not separators, so root is a single relative name
  // under the current folder.
  const string root=@"D:\TutuLiveLeadRadar\downloads";var home=Environment.CurrentDirectory;
  try{
   // The working folder is process-wide, so the finally block restores it for other tests.
   Environment.CurrentDirectory=Path.GetDirectoryName(Target());
   Assert.Equal(Path.Combine(root,"Tutu-Sales-rc52-154dde86.exe"),VerifiedDownload.ProductionTarget());Assert.True(Directory.Exists(root));
   Directory.Delete(root);Directory.CreateDirectory("elsewhere");
   // The link's relative target resolves in the current temp folder, and WaitForExit makes sure
   // the link exists before ProductionTarget runs.
   Process.Start(new ProcessStartInfo("ln","-s elsewhere \""+root+"\""){UseShellExecute=false}).WaitForExit();
   Assert.Throws<IOException>(()=>VerifiedDownload.ProductionTarget());
  }finally{Environment.CurrentDirectory=home;}
 }
}
