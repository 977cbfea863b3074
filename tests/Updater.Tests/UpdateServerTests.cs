/*
 * The download and window jobs, joined as the program joins them: Download with VerifiedDownload.Fetch
 * against the stand-in update server, which the fixture starts on a loopback port with a generated
 * 30856056-byte file, and the updater window started with mono on the display that xvfb-run gives.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

/// <summary>
/// xUnit creates this fixture once for the test class, so one server process and one package file
/// serve all of its tests, and Dispose ends them.
/// </summary>
public sealed class UpdateServerFixture:IDisposable {
 readonly string dir=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"));readonly Process server;
 internal readonly string File,Digest;
 public UpdateServerFixture(){
  Directory.CreateDirectory(dir);File=Path.Combine(dir,"package.bin");
  // Seed 52 gives the same bytes on every run, and the digest comes from VerifiedDownload.Hash,
  // the same method the tests use to check downloaded files.
  var bytes=new byte[VerifiedDownload.Size];new Random(52).NextBytes(bytes);System.IO.File.WriteAllBytes(File,bytes);Digest=VerifiedDownload.Hash(File);
  // Port 0 lets the system choose a free loopback port, which is released so the server can bind
  // it.
  var probe=new TcpListener(IPAddress.Loopback,0);probe.Start();var prefix="http://127.0.0.1:"+((IPEndPoint)probe.LocalEndpoint).Port+"/";probe.Stop();
  // The variable is set before any process starts, so the server and window processes launched
  // later inherit it.
  Environment.SetEnvironmentVariable("UPDATE_URL",prefix);
  server=Mono("UpdateServer.exe","\""+File+"\" "+prefix,dir);
  // A one-byte fetch checks that the server answers; a WebException is retried 100 times, 100 ms
  // apart, and on the next failure the filter no longer matches, so the exception fails the
  // fixture.
  for(int i=0;;i++)try{VerifiedDownload.Fetch(0,0,VerifiedDownload.Size);break;}catch(WebException)when(i<100){Thread.Sleep(100);}
 }
 /// <summary>
 /// Each test gets its own subfolder, so targets and .part files never collide.
 /// </summary>
 internal string Folder(){var folder=Path.Combine(dir,Guid.NewGuid().ToString("N"));Directory.CreateDirectory(folder);return folder;}
 /// <summary>
 /// The exe is taken from the test output folder and run under mono in the given working folder.
 /// </summary>
 internal static Process Mono(string exe,string args,string folder){return Process.Start(new ProcessStartInfo("mono","\""+Path.Combine(AppDomain.CurrentDomain.BaseDirectory,exe)+"\" "+args){UseShellExecute=false,WorkingDirectory=folder});}
 /// <summary>
 /// The server loops forever, so it is killed and waited for before its folder is deleted.
 /// </summary>
 public void Dispose(){server.Kill();server.WaitForExit();Directory.Delete(dir,true);}
}

public class UpdateServerTests:IClassFixture<UpdateServerFixture> {
 readonly UpdateServerFixture server;
 public UpdateServerTests(UpdateServerFixture server){this.server=server;}

 [Fact] public void DownloadFetchesThePackageInRangesAndKeepsIt(){
  var target=Path.Combine(server.Folder(),"package.exe");long last=0;
  // The last progress value must equal the full size.
  Assert.Equal(target,VerifiedDownload.Download(target,VerifiedDownload.Size,server.Digest,VerifiedDownload.Fetch,received=>last=received));
  Assert.Equal(server.Digest,VerifiedDownload.Hash(target));Assert.False(File.Exists(target+".part"));Assert.Equal(VerifiedDownload.Size,last);
 }
 [Fact] public void DownloadResumesFromThePartialFile(){
  var target=Path.Combine(server.Folder(),"package.exe");const int kept=100000;var starts=new List<long>();
  // The .part starts with the first 100000 bytes of the real package.
  using(var source=File.OpenRead(server.File))using(var part=File.Create(target+".part")){var head=new byte[kept];source.Read(head,0,kept);part.Write(head,0,kept);}
  VerifiedDownload.Download(target,VerifiedDownload.Size,server.Digest,(start,end,total)=>{starts.Add(start);return VerifiedDownload.Fetch(start,end,total);},received=>{});
  // Adding Chunk-1 before dividing rounds up: with 10 bytes left and a Chunk of 4, (10+3)/4 gives
  // 3 fetches.
  Assert.Equal(kept,starts[0]);Assert.Equal((VerifiedDownload.Size-kept+VerifiedDownload.Chunk-1)/VerifiedDownload.Chunk,starts.Count);Assert.Equal(server.Digest,VerifiedDownload.Hash(target));
 }
 [Fact] public void WindowDownloadsTheWholePartAndKeepsNothingThatFailsTheDigest(){
  // Under Unix the backslashed name is one relative folder inside dir.
  var dir=server.Folder();var folder=Path.Combine(dir,@"D:\TutuLiveLeadRadar\downloads");var part=Path.Combine(folder,"Tutu-Sales-rc52-154dde86.exe.part");bool seen=false;
  // The window is started in dir, so its relative folder resolves there, and it is killed in the
  // finally block whether the checks pass or fail.
  using(var window=UpdateServerFixture.Mono("Updater.exe","",dir))try{
   // The .part is deleted only after all of it has been fetched and has failed the fixed digest.
   for(var wait=Stopwatch.StartNew();!seen||File.Exists(part);Thread.Sleep(200)){seen|=File.Exists(part);Assert.True(wait.Elapsed.TotalMinutes<3,"the download did not end");}
   // After a one-second pause the folder must hold no files, so no package was kept.
   Thread.Sleep(1000);Assert.Empty(Directory.GetFiles(folder));
  }finally{window.Kill();}
 }
}
