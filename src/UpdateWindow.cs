/*
 * Builds the update dialog: a header with the offered and current versions, a read-only notes box,
 * and a row of buttons. Without an upgrade delegate it only offers opening the download link or
 * closing; with one it adds an install button that runs the delegate, shows its progress inside
 * the notes card, and lets closing the window cancel the run.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Quarirel
{
    sealed class UpdateWindow : Form
    {
        internal UpdateWindow(UpdateOffer offer) : this(offer, null) { }
        internal UpdateWindow(UpdateOffer offer, Func<IProgress<int>,System.Threading.CancellationToken,System.Threading.Tasks.Task> upgrade)
        {
            Ui.Window(this);
            Text = L.T("客户端更新");
            ClientSize = new Size(560, 370);
            MinimumSize = new Size(420, 280);
            TableLayoutPanel layout = new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Padding=new Padding(24,22,24,18)};
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            FlowLayoutPanel header = new FlowLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,Margin=new Padding(0,0,0,18)};
            header.Controls.Add(new Label{AutoSize=true,Text=L.T("最新版本")+": "+offer.Version,Font=new Font(Font.FontFamily,13,FontStyle.Bold),Margin=new Padding(0,0,0,8)});
            header.Controls.Add(new Label{AutoSize=true,Text=L.T("当前版本")+": "+Product.Version,Tag="muted",Margin=Padding.Empty});
            Panel notesPanel = new Panel{Dock=DockStyle.Fill,Tag="card",Padding=new Padding(16),Margin=Padding.Empty};
            // Folding \r\n to \n first makes the second replace yield one Environment.NewLine per
            // break; replacing \n alone would turn \r\n into \r\r\n.
            TextBox notes = new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,WordWrap=true,HideSelection=true,TabStop=false,ScrollBars=ScrollBars.Vertical,Text=(offer.Notes??"").Replace("\r\n","\n").Replace("\n",Environment.NewLine),BorderStyle=BorderStyle.None};
            notesPanel.Controls.Add(notes);
            // RightToLeft puts the first added button at the right edge; wrapping is allowed only
            // when a third button joins.
            FlowLayoutPanel actions = new FlowLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,WrapContents=upgrade!=null,Margin=new Padding(0,14,0,0)};
            Button download=Ui.Button("前往下载",130),later=Ui.Button("稍后再说",130);
            download.MinimumSize=later.MinimumSize=new Size(130,44);
            // If the browser fails to open, the exception is swallowed and the window stays open.
            download.Click+=delegate{try{ExternalBrowser.Open(offer.Url);Close();}catch{}};
            later.Click+=delegate{Close();};
            actions.Controls.Add(download);actions.Controls.Add(later);
            if(upgrade!=null)
            {
                Button install=Ui.Button("立即升级",130);install.MinimumSize=new Size(130,44);
                ProgressBar progress=new ProgressBar{Dock=DockStyle.Bottom,Height=16,Visible=false};
                Label status=new Label{Dock=DockStyle.Bottom,AutoSize=true,Visible=false};
                notesPanel.Controls.Add(progress);notesPanel.Controls.Add(status);
                actions.Controls.Add(install);
                System.Threading.CancellationTokenSource cancel=null;
                FormClosing+=delegate{if(cancel!=null)cancel.Cancel();};
                install.Click+=async delegate
                {
                    // cancel doubles as the busy flag, so clicks during a running upgrade are
                    // ignored, and FormClosing cancels through it.
                    if(cancel!=null)return;
                    using(var source=new System.Threading.CancellationTokenSource())
                    {
                        cancel=source;
                        install.Enabled=download.Enabled=false;later.Text=L.T("取消");
                        status.Text=L.T("正在下载安装包…");status.Visible=progress.Visible=true;progress.Value=0;
                        try
                        {
                            // The Progress<int> is created on the UI thread, so reports run there;
                            // IsDisposed guards reports that arrive after the window closed, and a
                            // value of 100 changes the status text.
                            await upgrade(new Progress<int>(value=>{if(!IsDisposed){progress.Value=value;if(value==100)status.Text=L.T("正在校验并准备安装…");}}),source.Token);
                        }
                        catch(Exception)
                        {
                            // Any failure, cancellation included, shows the failure status and
                            // hides the bar if the window still exists.
                            if(!IsDisposed){status.Text=L.T("升级未完成，请重试或前往下载。");progress.Visible=false;}
                        }
                        finally
                        {
                            // Cleared before the using block disposes the source, so FormClosing
                            // never cancels a disposed source.
                            cancel=null;
                            if(!IsDisposed){install.Enabled=download.Enabled=true;later.Text=L.T("稍后再说");}
                        }
                    }
                };
                Theme.Primary(install);
            }
            layout.Controls.Add(header,0,0);layout.Controls.Add(notesPanel,0,1);layout.Controls.Add(actions,0,2);Controls.Add(layout);
            // Theme.Apply runs in both cases; only the download button's primary style depends on
            // there being no upgrade.
            if(upgrade==null) Theme.Primary(download);Theme.Apply(this);
            // Escape triggers later, which closes the window, so during an upgrade it also cancels
            // the run through FormClosing.
            AcceptButton = upgrade==null ? download : null;CancelButton = later;
            // Clears the initial selection so the notes are not shown highlighted, and puts focus
            // on the later button.
            Shown+=delegate{notes.Select(0,0);ActiveControl=later;};Ui.CompleteWindow(this);
        }
    }
}
