/*
 * Runs a modal dialog for a first-time Android component setup. On first show it fetches a package
 * plan, lists the distinct license texts and the download size, waits for the user to accept, then
 * runs the install with progress shown in a label and bar. One CancellationTokenSource serves the
 * cancel button, the close handler, the license wait and the install. The finished flag decides
 * whether closing is allowed or becomes a cancellation request.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Linq; using System.Threading; using System.Threading.Tasks; using System.Windows.Forms;
namespace CyviTra {
 public class SetupWindow:Form{
  Label info; ProgressBar bar; TextBox detail; Button cancel; FlowLayoutPanel footer; CancellationTokenSource cts=new CancellationTokenSource(); RuntimeSetup runtime; bool finished;
  public SetupWindow(RuntimeSetup setup){
   runtime=setup; Text="NORDADEX — Otomatik Android kurulumu"; Size=new Size(760,570); StartPosition=FormStartPosition.CenterParent; BackColor=Color.FromArgb(12,17,27); ForeColor=Color.White; Font=new Font("Segoe UI",10); MinimizeBox=false;MaximizeBox=false;
   var g=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(20),ColumnCount=1,RowCount=5};g.RowStyles.Add(new RowStyle(SizeType.Absolute,45));g.RowStyles.Add(new RowStyle(SizeType.Absolute,65));g.RowStyles.Add(new RowStyle(SizeType.Absolute,30));g.RowStyles.Add(new RowStyle(SizeType.Percent,100));g.RowStyles.Add(new RowStyle(SizeType.Absolute,45));Controls.Add(g);
   g.Controls.Add(new Label{Text="Gerekli bileşenler otomatik hazırlanıyor",Dock=DockStyle.Fill,Font=new Font("Segoe UI",17F)});
   info=new Label{Text="Resmî Android paketleri kontrol ediliyor…",Dock=DockStyle.Fill};g.Controls.Add(info);
   bar=new ProgressBar{Dock=DockStyle.Fill};g.Controls.Add(bar);
   detail=new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,BackColor=BackColor,ForeColor=ForeColor,BorderStyle=BorderStyle.None};g.Controls.Add(detail);
   // Until finished, the button only requests cancellation and disables itself; Start's catch path
   // then closes the window.
   footer=new FlowLayoutPanel{Dock=DockStyle.Fill};cancel=new Button{Text="İptal",Width=110,Height=35};cancel.Click+=delegate{ if(finished){DialogResult=DialogResult.Cancel;Close();}else{cts.Cancel();cancel.Enabled=false;info.Text="İptal ediliyor…";}};footer.Controls.Add(cancel);g.Controls.Add(footer);
   // Closing is refused while work runs, so the pending awaits still end on the UI thread. Start
   // waits for Shown so every control exists first.
   FormClosing+=delegate(object s,FormClosingEventArgs e){if(!finished){cts.Cancel();e.Cancel=true;cancel.Enabled=false;}};Shown+=async delegate{await Start();};
  }
  async Task Start(){try{
   List<SdkPackage> plan=await RuntimeSetup.Plan(cts.Token);long total=plan.Sum(delegate(SdkPackage x){return x.Size;});
   detail.Text="Google Android SDK lisansı\r\n\r\n"+string.Join("\r\n\r\n",plan.Select(delegate(SdkPackage x){return x.License;}).Distinct());
   // Integer division rounds down, so a total of 2,621,440 bytes shows as 2 MB.
   info.Text="İlk kurulum: yaklaşık "+(total/1048576)+" MB indirilecek; en az 14 GB boş alan gerekli.\nAşağıdaki Android lisansını kabul ederek devam edebilirsiniz.";
   Button accept=new Button();accept.Text="Lisansı kabul et ve kur";accept.Width=245;accept.Height=35;footer.Controls.Add(accept);footer.Controls.SetChildIndex(accept,0);
   var decision=new TaskCompletionSource<bool>();accept.Click+=delegate{decision.TrySetResult(true);};
   // The token registration turns a cancel during the license wait into a canceled task, which the
   // OperationCanceledException catch handles.
   using(cts.Token.Register(delegate{decision.TrySetCanceled();}))await decision.Task;accept.Dispose();
   // Progress is built on the UI thread, so callbacks update controls there. Percent is clamped to
   // the bar's default 0–100 range, so 120 shows as 100.
   detail.Clear();Progress<SetupProgress> progress=new Progress<SetupProgress>(delegate(SetupProgress p){info.Text=p.Message;bar.Value=Math.Max(0,Math.Min(100,p.Percent));});
   // Only cancellation from this window's token closes silently. Any other failure keeps the
   // window open with the message and turns the cancel button into a close button.
   await runtime.Install(plan,progress,cts.Token);finished=true;DialogResult=DialogResult.OK;Close();
  }catch(OperationCanceledException)when(cts.IsCancellationRequested){finished=true;DialogResult=DialogResult.Cancel;Close();}catch(Exception e){finished=true;info.Text="Kurulum tamamlanamadı.";detail.Text=e.Message+"\r\n\r\nTekrar açtığınızda doğrulanmış bileşenler korunur; yarım indirme destekleniyorsa devam eder.";cancel.Enabled=true;cancel.Text="Kapat";cancel.Click+=delegate{DialogResult=DialogResult.Cancel;Close();};}}
 }
}
