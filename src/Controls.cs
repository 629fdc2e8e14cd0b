using System;
using System.Drawing;
using System.Windows.Forms;

namespace Atlas
{
    /// <summary>
    /// A flat button sized to its text. Selected marks the current navigation section.
    /// </summary>
    public class AtlasButton : Button
    {
        bool selected;
        public bool Selected { get { return selected; } set { selected = value; Invalidate(); } }
        public AtlasButton(string text, EventHandler click)
        {
            Text = text; FlatStyle = FlatStyle.Flat; Height = 36; Margin = new Padding(0, 4, 8, 4); UseMnemonic = false;
            Width = TextRenderer.MeasureText(text, Font).Width + 40;
            if (click != null) Click += click;
        }
    }

    /// <summary>
    /// A compact home-page card: a title, one line of text and one action.
    /// </summary>
    public class AtlasCard : Panel
    {
        public AtlasCard(string title, string text, AtlasButton action)
        {
            Height = 132; Padding = new Padding(16); Margin = new Padding(0, 0, 0, 12); BorderStyle = BorderStyle.FixedSingle;
            var heading = new Label { Text = title, AutoSize = true, Location = new Point(16, 12), Font = new Font(Font.FontFamily, 13, FontStyle.Bold), UseMnemonic = false };
            var body = new Label { Text = text, AutoSize = false, Location = new Point(16, 42), Height = 36, Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right, UseMnemonic = false };
            action.Location = new Point(16, 82);
            Controls.Add(heading); Controls.Add(body); Controls.Add(action);
            SizeChanged += (s, e) => body.Width = Math.Max(100, ClientSize.Width - 32);
        }
    }

    /// <summary>
    /// A page whose controls stand one below the other and scroll as a whole. Fields and
    /// labels take the page width up to a readable maximum; buttons and rows keep their size.
    /// </summary>
    public class Stack : FlowLayoutPanel
    {
        public Stack()
        {
            FlowDirection = FlowDirection.TopDown; WrapContents = false; AutoScroll = true; Dock = DockStyle.Fill; Padding = new Padding(32, 20, 32, 20);
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            float scale; using (var g = CreateGraphics()) scale = g.DpiX / 96f;
            int width = Math.Min(ClientSize.Width - Padding.Horizontal - SystemInformation.VerticalScrollBarWidth, (int)(900 * scale));
            foreach (Control c in Controls)
            {
                if (c is Label) c.MaximumSize = new Size(Math.Max(100, width), 0);
                else if (!(c is ButtonBase) && !(c is FlowLayoutPanel)) c.Width = Math.Max(100, width);
            }
            base.OnLayout(e);
        }

        /// <summary>
        /// Adds controls in order and returns the last one.
        /// </summary>
        public T Add<T>(T control) where T : Control { Controls.Add(control); return control; }

        public static FlowLayoutPanel Row(params Control[] controls)
        {
            var row = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Margin = new Padding(0, 4, 0, 12) };
            row.Controls.AddRange(controls);
            return row;
        }
    }
}
