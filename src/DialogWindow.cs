/*
 * Builds and shows a themed replacement for the standard message box. The first Show overload
 * passes a null owner to the second. The second calls Create, then runs the dialog modally and
 * disposes it when it closes. Create lays out three rows (caption title, scrolling read-only text,
 * button strip) and maps the requested button set to DialogResult buttons. It sets the accept and
 * cancel buttons and wires handlers for title wrapping and initial focus.
 */
using System; using System.Drawing; using System.Runtime.InteropServices; using System.Windows.Forms;
namespace Atlas { public class DialogWindow : Form {}
 public static class MessageBox {
 public static DialogResult Show(string text,string caption="Information",MessageBoxButtons buttons=MessageBoxButtons.OK,MessageBoxIcon icon=MessageBoxIcon.None,MessageBoxDefaultButton def=MessageBoxDefaultButton.Button1){return Show(null,text,caption,buttons,icon,def);}
 /// <summary>
 /// The using block disposes the dialog after ShowDialog returns, which also fires the Disposed
 /// handler that frees the title font.
 /// </summary>
 public static DialogResult Show(IWin32Window owner,string text,string caption="Information",MessageBoxButtons buttons=MessageBoxButtons.OK,MessageBoxIcon icon=MessageBoxIcon.None,MessageBoxDefaultButton def=MessageBoxDefaultButton.Button1){using(var d=Create(owner,text,caption,buttons,def)) return owner==null?d.ShowDialog():d.ShowDialog(owner);}
 public static DialogWindow Create(IWin32Window owner,string text,string caption,MessageBoxButtons buttons,MessageBoxDefaultButton def){
  // Only a Control owner is inspected. When its background brightness exceeds 0.5, the dialog uses
  // a white background with dark text. With no owner, a non-Control owner, or a dim owner, it uses
  // a dark background with light text.
  var host=owner as Control; bool dark=host!=null && host.BackColor.GetBrightness()>.5; var back=dark?Color.White:Color.FromArgb(25,30,34); var fore=dark?Color.FromArgb(28,35,40):Color.FromArgb(236,240,242);
  // The window grows from 520 to 650 pixels tall once the text exceeds 1800 characters. The icon
  // is copied from the owner's form when one is found.
  var d=new DialogWindow(); d.SuspendLayout(); d.Text=caption; d.BackColor=back; d.ForeColor=fore; d.ClientSize=new Size(860,text.Length>1800?650:520); var f=host?.FindForm(); if(f!=null)d.Icon=f.Icon;
  var layout=new TableLayoutPanel{ Dock=DockStyle.Fill, ColumnCount=1, RowCount=3, Padding=new Padding(28,22,28,18) }; layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.Percent,100)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
  var titleFont=new Font("Segoe UI Semibold",20); d.Disposed+=(s,e)=>titleFont.Dispose(); var title=new Label{ Text=caption, AutoSize=true, MaximumSize=new Size(780,0), Margin=new Padding(0,0,0,20), Font=titleFont, UseMnemonic=false }; layout.Controls.Add(title,0,0);
  var body=new TextBox{ Text=text, Multiline=true, ReadOnly=true, WordWrap=true, BorderStyle=BorderStyle.None, ScrollBars=ScrollBars.Vertical, Dock=DockStyle.Fill, BackColor=back, ForeColor=fore, Margin=new Padding(0,0,0,20), AccessibleName="Message details" }; layout.Controls.Add(body,0,1);
  var actions=new FlowLayoutPanel{ Dock=DockStyle.Fill, AutoSize=true, AutoSizeMode=AutoSizeMode.GrowAndShrink, FlowDirection=FlowDirection.RightToLeft, WrapContents=true, Margin=Padding.Empty};
  // Results are listed in reverse because the strip flows right to left. OKCancel adds Cancel
  // first, so it sits rightmost and OK appears to its left.
  DialogResult[] actionsList= buttons==MessageBoxButtons.RetryCancel? new[]{DialogResult.Cancel,DialogResult.Retry}: buttons==MessageBoxButtons.AbortRetryIgnore? new[]{DialogResult.Ignore,DialogResult.Retry,DialogResult.Abort}: buttons==MessageBoxButtons.OKCancel? new[]{DialogResult.Cancel,DialogResult.OK}: buttons==MessageBoxButtons.YesNo? new[]{DialogResult.No,DialogResult.Yes}: buttons==MessageBoxButtons.YesNoCancel? new[]{DialogResult.Cancel,DialogResult.No,DialogResult.Yes}: new[]{DialogResult.OK};
  // Cancel, where shown, is the cancel button; otherwise the last result other than OK, Yes or
  // Retry is, which is Abort for AbortRetryIgnore and No for YesNo. Yes is never cancel.
  Button first=null,cancel=null; foreach(var r in actionsList){ var button=new Button{ Text=r.ToString(), DialogResult=r, AutoSize=true, MinimumSize=new Size(112,44), FlatStyle=FlatStyle.Flat, BackColor=back, ForeColor=fore, Margin=new Padding(12,4,0,4), Padding=new Padding(12,6,12,6)}; actions.Controls.Add(button); if(r==DialogResult.OK||r==DialogResult.Yes||r==DialogResult.Retry)first=button; else if(cancel?.DialogResult!=DialogResult.Cancel)cancel=button;} layout.Controls.Add(actions,0,2);
  // With only OK, the same button is both accept and cancel. Button2 as default makes the
  // cancel-side button the accept button, so YesNo with Button2 accepts No.
  d.Controls.Add(layout); d.CancelButton=cancel??first; d.AcceptButton=def==MessageBoxDefaultButton.Button2?(cancel??first):first;
  // Keeps the title wrapping inside the padded width, never narrower than 100. For example, a
  // 860-wide layout gives 860 - 56 = 804.
  layout.SizeChanged += (s,e)=>title.MaximumSize=new Size(Math.Max(100,layout.ClientSize.Width-layout.Padding.Horizontal),0);
  d.Shown += (s,e)=>{ if(d.AcceptButton!=null)((Control)d.AcceptButton).Focus();}; d.ResumeLayout(true);
  return d;}}}
