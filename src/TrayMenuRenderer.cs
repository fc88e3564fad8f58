/*
 * Paints tray menus in a flat light or dark palette read from Theme.Dark each time a part is
 * drawn, so a theme change shows at the next repaint. Most overrides hand the work to the stock
 * professional renderer while Windows high contrast is on; text and arrows still go through base
 * but keep their stock colours then. The mainMenu flag only shifts where the check mark is drawn.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Quarirel
{
    sealed class TrayMenuRenderer : ToolStripProfessionalRenderer
    {
        readonly bool mainMenu;
        static Color Surface { get { return Theme.Dark ? Color.FromArgb(32,36,45) : Color.White; } }
        static Color Accent { get { return Theme.Dark ? Color.FromArgb(116,172,255) : Color.FromArgb(36,104,218); } }
        internal TrayMenuRenderer(bool mainMenu=false)
        {
            this.mainMenu=mainMenu;
            // Stops the base renderer rounding the strip corners, so the square frame drawn in
            // OnRenderToolStripBorder fits the strip's shape.
            RoundedEdges=false;
        }
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            if(SystemInformation.HighContrast){base.OnRenderToolStripBackground(e);return;}
            using(SolidBrush brush=new SolidBrush(Surface)) e.Graphics.FillRectangle(brush,e.AffectedBounds);
        }
        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
        {
            // Outside high contrast nothing is painted here, leaving the Surface fill showing in
            // the icon gutter.
            if(SystemInformation.HighContrast) base.OnRenderImageMargin(e);
        }
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            if(SystemInformation.HighContrast){base.OnRenderMenuItemBackground(e);return;}
            if(!e.Item.Selected || !e.Item.Enabled) return;
            // Insets the highlight 2 px at the sides and 1 px top and bottom: a 200×24 item gives
            // a 196×22 rectangle at (2,1).
            Rectangle bounds=new Rectangle(2,1,e.Item.Width-4,e.Item.Height-2);
            using(GraphicsPath path=new GraphicsPath())
            using(SolidBrush background=new SolidBrush(Theme.Dark ? Color.FromArgb(47,60,80) : Color.FromArgb(235,242,254)))
            {
                // Four 90° arcs in 8 px boxes trace the corners clockwise from top-left, giving a
                // 4 px corner radius joined by straight edges.
                path.AddArc(bounds.Left,bounds.Top,8,8,180,90);path.AddArc(bounds.Right-8,bounds.Top,8,8,270,90);
                path.AddArc(bounds.Right-8,bounds.Bottom-8,8,8,0,90);path.AddArc(bounds.Left,bounds.Bottom-8,8,8,90,90);path.CloseFigure();
                // The old smoothing mode is put back so later drawing on this Graphics is not
                // antialiased.
                SmoothingMode old=e.Graphics.SmoothingMode;e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;e.Graphics.FillPath(background,path);e.Graphics.SmoothingMode=old;
            }
        }
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            if(!SystemInformation.HighContrast) e.TextColor=e.Item.Enabled ? Theme.Text : (Theme.Dark ? Color.FromArgb(151,162,182) : Color.FromArgb(115,127,147));
            // Spans the full item height so VerticalCenter centres the text in the whole row.
            Rectangle rect=e.TextRectangle;rect.Y=0;rect.Height=e.Item.Height;e.TextRectangle=rect;
            e.TextFormat&=~(TextFormatFlags.Right|TextFormatFlags.Bottom);e.TextFormat|=TextFormatFlags.VerticalCenter;
            // Any text other than the item's own label, such as a shortcut string, is
            // right-aligned; TextFormatFlags.Default is zero, so the label stays left-aligned.
            if(e.Text==e.Item.Text) e.TextFormat|=TextFormatFlags.Default; else e.TextFormat|=TextFormatFlags.Right;
            base.OnRenderItemText(e);
        }
        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            if(SystemInformation.HighContrast){base.OnRenderItemCheck(e);return;}
            Rectangle r=e.ImageRectangle;
            // At 144 DPI the scale is 1.5, giving a 2.7 px stroke and a tick spanning x-7.5 to
            // x+7.5.
            float scale=e.Graphics.DpiX/96f;
            float x=r.Left+r.Width/2f;
            if(mainMenu) x+=4f*scale;
            // Centred on the item row, not on the image rectangle.
            float y=e.Item.Height/2f;
            using(Pen pen=new Pen(Accent,1.8f*scale))
            {
                pen.StartCap=pen.EndCap=LineCap.Round;
                var old=e.Graphics.SmoothingMode;e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
                e.Graphics.DrawLines(pen,new[]{new PointF(x-5f*scale,y),new PointF(x-1.5f*scale,y+3.5f*scale),new PointF(x+5f*scale,y-3.5f*scale)});
                e.Graphics.SmoothingMode=old;
            }
        }
        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            if(SystemInformation.HighContrast){base.OnRenderSeparator(e);return;}
            using(Pen pen=new Pen(Theme.Dark ? Color.FromArgb(56,62,75) : Color.FromArgb(232,237,244)))
                e.Graphics.DrawLine(pen,10,e.Item.Height/2,e.Item.Width-10,e.Item.Height/2);
        }
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            if(SystemInformation.HighContrast){base.OnRenderToolStripBorder(e);return;}
            // Width-1 and Height-1 keep the right and bottom frame lines inside the strip.
            using(Pen pen=new Pen(Theme.Dark?Color.FromArgb(64,71,86):Color.FromArgb(218,226,238)))
                e.Graphics.DrawRectangle(pen,0,0,e.ToolStrip.Width-1,e.ToolStrip.Height-1);
        }
        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            if(!SystemInformation.HighContrast) e.ArrowColor=Theme.Text;
            base.OnRenderArrow(e);
        }
    }
}
