/*
 * Event arguments carrying a new Color, plus the handler delegate for color-change events.
 */
using System;

namespace CustomControls
{
	public class ColorChangeArgs : EventArgs
	{
		public System.Drawing.Color color;
		public ColorChangeArgs(System.Drawing.Color color) : base()
		{
			this.color = color;
		}
	}
	public delegate void ColorChangedHandler(object sender, ColorChangeArgs e);
}
