using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace DNAIndexBuilder
{
    /// <summary>
    /// Button with a drop-down strip along its right edge; clicking inside that strip opens Menu
    /// instead of raising a normal click.
    /// </summary>
    public class MenuButton : Button
    {
        [DefaultValue(null)]
        public ContextMenuStrip Menu
        {
            get; set;
        }

        [DefaultValue(false)]
        public bool ShowMenuUnderCursor
        {
            get; set;
        }

        [DefaultValue(20), Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public int SplitWidth
        {
            get; set;
        }

        public MenuButton()
        {
            SplitWidth = 20;
        }

        protected override void OnMouseDown(MouseEventArgs mevent)
        {
            // The arrow zone is the rightmost SplitWidth pixels at full height, so a button 100
            // wide with SplitWidth 20 opens the menu for clicks at x 80 to 99.
            Rectangle arrowRectangle = new Rectangle(
                Width - SplitWidth, 0, SplitWidth, Height);
            if (Menu != null && mevent.Button == MouseButtons.Left && arrowRectangle.Contains(mevent.Location))
            {
                // The menu opens just below the button's bottom edge, wherever inside the strip
                // the click landed. Releasing the capture that the press took keeps the mouse-up
                // from raising Click as well.
                Capture = false;
                Menu.Show(this, 0, Height);
            }
            else
            {
                base.OnMouseDown(mevent);
            }
        }

        protected override void OnPaint(PaintEventArgs pevent)
        {
            base.OnPaint(pevent);
            if (Menu != null && SplitWidth > 0)
            {
                // The arrow sits 14 pixels from the right edge whatever SplitWidth is, so the
                // triangle stays 7 wide and 4 tall.
                int arrowX = ClientRectangle.Width - 14;
                int arrowY = ClientRectangle.Height / 2 - 1;
                var brush = Enabled ? SystemBrushes.ControlText : SystemBrushes.ButtonShadow;
                var arrows = new[]{
                    new Point(arrowX, arrowY), new Point(arrowX + 7, arrowY), new Point(arrowX + 3, arrowY + 4) 
                };
                pevent.Graphics.FillPolygon(brush, arrows);

                // The dotted divider is drawn at the split line and reaches 4 pixels above and 8
                // below the arrow's top row.
                int splitX = ClientRectangle.Width - SplitWidth;
                int topY = arrowY - 4;
                int bottomY = arrowY + 8;
                using (Pen pen = new Pen(Brushes.DarkGray) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot })
                {
                    pevent.Graphics.DrawLine(pen, splitX, topY, splitX, bottomY);
                }
            }
        }
    }
}
