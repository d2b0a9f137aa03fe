using System; using System.Drawing; using System.Threading.Tasks; using System.Windows.Forms;

namespace RemoteDeskUpdates {
/// <summary>
/// Runs an update off the UI thread and shows its reports. An empty result calls completed and
/// closes the window; a message stays on screen until the user closes it.
/// </summary>
internal sealed class UpdateProgressForm : Form {
    readonly Func<IProgress<(int Percent,string Text)>,string> work; readonly Action completed;
    readonly Label status=new Label{Left=16,Top=16,Width=408,Height=56,Text="Preparando…"};
    readonly ProgressBar bar=new ProgressBar{Left=16,Top=80,Width=408,Height=20};
    readonly Button close=new Button{Left=324,Top=112,Width=100,Height=28,Text="Cerrar",Enabled=false};
    bool running;
    internal UpdateProgressForm(string title,Func<IProgress<(int Percent,string Text)>,string> work,Action completed) {
        this.work=work;this.completed=completed;Text=title;ClientSize=new Size(440,152);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;StartPosition=FormStartPosition.CenterScreen;
        close.Click+=(s,e)=>Close();Controls.AddRange(new Control[]{status,bar,close});
    }
    protected override void OnShown(EventArgs e) {
        base.OnShown(e);running=true;
        var progress=new Progress<(int Percent,string Text)>(p=>{bar.Value=Math.Max(0,Math.Min(100,p.Percent));status.Text=p.Text;});
        Task.Run(()=>{ try { return work(progress); } catch(Exception ex) { return ex.Message; } }).ContinueWith(t=>{
            running=false;
            if(t.Result.Length==0) { completed();Close();return; }
            status.Text=t.Result;close.Enabled=true;
        },TaskScheduler.FromCurrentSynchronizationContext());
    }
    /// <summary>
    /// The user cannot close the window while the update runs.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e) { if(running && e.CloseReason==CloseReason.UserClosing) e.Cancel=true; base.OnFormClosing(e); }
}
}
