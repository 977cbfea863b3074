/*
 * Shows a small window that starts the download on a worker thread once it is displayed and
 * reports progress back through the form. On success it writes a proof JSON next to the package
 * and enables the install button. The button checks the file again before it starts it through the
 * shell, so a file changed after the download is not launched.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class Program {
 [STAThread] static void Main(){
  ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
  Application.EnableVisualStyles();
  var form=new Form{Text="兔兔更新下载修复 rc.52",Width=660,Height=235,StartPosition=FormStartPosition.CenterScreen};
  var label=new Label{Left=24,Top=25,Width=600,Height=55,Text="正在分段下载并校验 rc.52 更新包……"};
  var bar=new ProgressBar{Left=24,Top=86,Width=595,Height=25,Maximum=1000};
  var install=new Button{Left=212,Top=132,Width=230,Height=36,Text="启动已校验安装器",Enabled=false};
  form.Controls.Add(label);form.Controls.Add(bar);form.Controls.Add(install);
  string target=null;
  // target is set here and read by the click handler, and the button stays disabled until the
  // download succeeds.
  form.Shown+=async delegate{try{target=await Task.Run(delegate{
    // Progress is scaled to 0–1000: 15428028 bytes received gives 15428028*1000/30856056 = 500.
    // Once the form is closed, the next report throws on the worker thread and stops the download.
    return VerifiedDownload.Download(VerifiedDownload.ProductionTarget(),VerifiedDownload.Size,VerifiedDownload.Digest,VerifiedDownload.Fetch,received=>{if(form.IsDisposed)throw new OperationCanceledException();form.BeginInvoke(new Action(()=>{bar.Value=(int)(received*1000/VerifiedDownload.Size);label.Text=string.Format("正在下载并校验 rc.52：{0:F1} / {1:F1} MB",received/1048576.0,VerifiedDownload.Size/1048576.0);}));});
   });label.Text="rc.52 更新包已完整下载，整包校验一致，可以安装。";bar.Value=1000;install.Enabled=true;File.WriteAllText(Path.Combine(Path.GetDirectoryName(target),"rc52-download-proof.json"),"{\"version\":\"1.2.0-rc.52\",\"bytes\":"+VerifiedDownload.Size+",\"sha256\":\""+VerifiedDownload.Digest+"\",\"verified_at\":\""+DateTimeOffset.Now.ToString("o")+"\"}");}
   catch(Exception ex){label.Text="下载未完成，已保留完整分段，未启动安装器。\n排查编号："+ex.GetType().Name;}};
  // The check runs again off the UI thread, and any failure shows only the name of the exception
  // type.
  install.Click+=async delegate{try{install.Enabled=false;await Task.Run(()=>VerifiedDownload.Verify(target,VerifiedDownload.Size,VerifiedDownload.Digest));var info=new ProcessStartInfo(target);info.UseShellExecute=true;info.WorkingDirectory=Path.GetDirectoryName(target);Process.Start(info);label.Text="已启动通过整包校验的 rc.52 安装器。";}catch(Exception ex){label.Text="安装器未启动，排查编号："+ex.GetType().Name;}};
  Application.Run(form);
 }
}
