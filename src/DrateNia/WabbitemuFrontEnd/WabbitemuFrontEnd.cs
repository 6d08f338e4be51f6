/*
 * Runs a window that shows the emulator's screen and forwards keyboard input to it. The Main form
 * opens one Wabbitemu connection when it is built and passes every key press and release to it. A
 * 12 ms timer invalidates the form, so OnPaint pulls a fresh frame each time, copies it into an
 * 8-bit indexed bitmap with a two-colour gradient palette, and draws it doubled in size in the
 * centre of the client area.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using SelmeTix;
using WabbitemuFrontEnd.Properties;

namespace DrateNia.WabbitemuFrontEnd
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new Main());
		}
	}

	public class Main : Form
	{
		Wabbitemu Wabbit;
		Bitmap Screen;

		private System.ComponentModel.IContainer components = null;
		private Timer RefreshState;

		/// <summary>
		/// Returning true for every key stops arrow, Tab and similar keys from being used for focus
		/// navigation, so they reach OnKeyDown and the emulator.
		/// </summary>
		protected override bool IsInputKey(Keys keyData)
		{
			return true;
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			this.Wabbit.KeyPress(e.KeyCode);
			base.OnKeyDown(e);
		}

		protected override void OnKeyUp(KeyEventArgs e)
		{
			this.Wabbit.KeyRelease(e.KeyCode);
			base.OnKeyUp(e);
		}

		public Main()
		{
			this.InitializeComponent();
			this.Text = Application.ProductName;
			Wabbit = new Wabbitemu();
			Screen = new Bitmap(128, 64, PixelFormat.Format8bppIndexed);

			Color from = Color.FromArgb(-15658482);
			Color to   = Color.FromArgb(-6378616);
			ColorPalette pal = this.Screen.Palette;
			// Entry i blends linearly from the to colour at i = 0 toward the from colour; at i =
			// 255 each channel is to + (from - to) * 255 / 256, just short of from.
			for (int i = 0; i < 256; i++)
				pal.Entries[i] = Color.FromArgb(255,
					(from.R - to.R) * i / 256 + to.R,
					(from.G - to.G) * i / 256 + to.G,
					(from.B - to.B) * i / 256 + to.B
				);
			this.Screen.Palette = pal;

			SetStyle(
				ControlStyles.AllPaintingInWmPaint |
				ControlStyles.OptimizedDoubleBuffer |
				ControlStyles.Opaque,
			true);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			// The Opaque style stops background painting, so this clear is what erases the margins
			// around the screen.
			e.Graphics.Clear(Color.FromKnownColor(KnownColor.Control));
			e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
			e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;

			byte[] bytes = Wabbit.GetScreenData();
			BitmapData data = Screen.LockBits(new Rectangle(0, 0, 128, 64), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
			Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
			Screen.UnlockBits(data);

			e.Graphics.ResetTransform();
			// Centres the 192x128 image; with the initial 284x264 client area the offset is (46,
			// 68).
			e.Graphics.TranslateTransform((ClientSize.Width - 192) / 2, (ClientSize.Height - 128) / 2);
			// Only the left 96 of the 128 bitmap columns are drawn, doubled in each direction, and
			// nearest-neighbour sampling keeps the pixels sharp.
			e.Graphics.DrawImage(Screen, new Rectangle(0, 0, 192, 128), new Rectangle(0, 0, 96, 64), GraphicsUnit.Pixel);

			base.OnPaint(e);
		}

		private void RefreshState_Tick(object sender, EventArgs e)
		{
			this.Invalidate();
		}
		
		private void Main_Click(object sender, EventArgs e)
		{

		}
	
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();

			this.RefreshState = new System.Windows.Forms.Timer(this.components);

			this.SuspendLayout();

			// 
			// RefreshState
			// 
			this.RefreshState.Enabled = true;
			this.RefreshState.Interval = 12;
			this.RefreshState.Tick += new System.EventHandler(this.RefreshState_Tick);
			// 
			// Main
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(284, 264);
			this.Name = "Main";
			this.Click += new System.EventHandler(this.Main_Click);

			this.ResumeLayout(false);
		}

		#endregion
	}
}
