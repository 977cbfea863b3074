/*
 * Stand-in for the update server, which can't be reached from here. "UpdateServer <package-file>
 * <prefix>" serves that file through HttpListener at the prefix, one request at a time: a request
 * with "Range: bytes=S-E" gets 206, "Content-Range: bytes S-E/<file length>" with E clipped to the
 * file's end, and those bytes read from the file; a request that it can't serve gets 416.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

internal static class UpdateServer {
 static void Main(string[] args){
  var listener=new HttpListener();listener.Prefixes.Add(args[1]);listener.Start();
  while(true){var context=listener.GetContext();try{Serve(args[0],context.Request,context.Response);context.Response.Close();}catch(Exception ex){Console.Error.WriteLine(ex.Message);context.Response.Abort();}}
 }
 static void Serve(string path,HttpListenerRequest request,HttpListenerResponse response){
  var range=Regex.Match(request.Headers["Range"]??"",@"^bytes=(\d+)-(\d+)$");
  using(var file=File.OpenRead(path)){
   long start=range.Success?long.Parse(range.Groups[1].Value):-1,end=range.Success?Math.Min(long.Parse(range.Groups[2].Value),file.Length-1):-2;
   if(start>end){response.StatusCode=416;return;}
   var bytes=new byte[end-start+1];file.Position=start;int read=0;while(read<bytes.Length)read+=file.Read(bytes,read,bytes.Length-read);
   response.StatusCode=206;response.Headers["Content-Range"]=string.Format(CultureInfo.InvariantCulture,"bytes {0}-{1}/{2}",start,end,file.Length);
   response.ContentLength64=bytes.Length;response.OutputStream.Write(bytes,0,bytes.Length);
  }
 }
}
