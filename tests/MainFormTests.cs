using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using DrateNia.WabbitemuFrontEnd;
using Xunit;

/// <summary>
/// The program's own window over the stand-in emulator. Needs an X display (xvfb-run), and
/// xdotool to press keys in it.
/// </summary>
public class MainFormTests
{
	/// <summary>
	/// Busy-loops on DoEvents for the given time, so the window paints and handles input on the
	/// test's own thread.
	/// </summary>
	static void Pump(int milliseconds)
	{
		for (DateTime end = DateTime.Now.AddMilliseconds(milliseconds); DateTime.Now < end; ) Application.DoEvents();
	}

	/// <summary>
	/// Mono's renderer blends neighbouring pixels where it scales part of an image, so the LCD is
	/// drawn in 2×2 blocks of one shade, and the middle 2×2 of each 4×4 block on screen is read.
	/// </summary>
	[Fact]
	public void ShowsTheLeft96ColumnsDoubledAndCentred()
	{
		byte[] lcd = new byte[0x2000];
		// Columns 96 and up get 255. Elsewhere the shade is column/2×5 plus row/2×9, so each 2×2
		// block shares one value. For example, column 2 row 0 gives 5 and column 0 row 2 gives 9,
		// and sums above 255 wrap in the byte cast.
		for (int i = 0; i < lcd.Length; i++) lcd[i] = (byte)(i % 128 >= 96 ? 255 : i % 128 / 2 * 5 + i / 256 * 9);
		// Sets the block at rows and columns 2–3 to the full shade 255.
		lcd[128 * 2 + 2] = lcd[128 * 2 + 3] = lcd[128 * 3 + 2] = lcd[128 * 3 + 3] = 255;
		using (new StandInEmulator(lcd))
		using (Main main = new Main())
		{
			int paints = 0;
			main.Paint += delegate { paints++; };
			main.Show();
			Pump(400);
			Assert.True(paints > 5, paints + " paints in 400 ms");

			Bitmap shown = new Bitmap(main.ClientSize.Width, main.ClientSize.Height);
			main.DrawToBitmap(shown, new Rectangle(Point.Empty, shown.Size));
			Color from = Color.FromArgb(-15658482), to = Color.FromArgb(-6378616);
			// The 96×64 visible part of the LCD, doubled, covers 192×128 on screen.
			int left = (shown.Width - 192) / 2, top = (shown.Height - 128) / 2;
			for (int i = 0; i < lcd.Length; i += 2)
			{
				int x = i % 128, y = i / 128;
				if (x >= 96 || y % 2 == 1) continue;
				Color expected = Color.FromArgb(255,
					(from.R - to.R) * lcd[i] / 256 + to.R,
					(from.G - to.G) * lcd[i] / 256 + to.G,
					(from.B - to.B) * lcd[i] / 256 + to.B);
				for (int d = 0; d < 4; d++)
					Assert.Equal(expected, shown.GetPixel(left + 2 * x + 1 + d % 2, top + 2 * y + 1 + d / 2));
			}
			// Screen offset (1,1) lies in LCD pixel (0,0), whose value 0 gives exactly the end
			// shade.
			Assert.Equal(to, shown.GetPixel(left + 1, top + 1));
			Assert.Equal(Color.FromArgb(255, 18, 19, 15), shown.GetPixel(left + 5, top + 5));
			Color background = Color.FromKnownColor(KnownColor.Control);
			// ToArgb compares colour values only, since a known colour and an ARGB colour are not
			// Equal even when their values match.
			Assert.Equal(background.ToArgb(), shown.GetPixel(left + 200, top + 10).ToArgb());
			Assert.Equal(background.ToArgb(), shown.GetPixel(left - 2, top + 10).ToArgb());
			Assert.Equal(background.ToArgb(), shown.GetPixel(left + 10, top + 130).ToArgb());
		}
	}

	[Fact]
	public void ProgramStopsWithNoEmulatorRunning()
	{
		ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + new Uri(typeof(Main).Assembly.CodeBase).LocalPath + "\"");
		info.UseShellExecute = false;
		info.RedirectStandardError = true;
		Process program = Process.Start(info);
		// Reads all of stderr before waiting, so a full pipe cannot stall the child.
		string error = program.StandardError.ReadToEnd();
		Assert.True(program.WaitForExit(20000));
		Assert.NotEqual(0, program.ExitCode);
		Assert.Contains("InvalidOperationException: Wabbitemu is not running.", error);
	}

	[Fact]
	public void SendsEveryKeyPressedInTheWindow()
	{
		using (StandInEmulator emulator = new StandInEmulator(new byte[0x2000]))
		using (Main main = new Main())
		{
			MethodInfo isInputKey = typeof(Main).GetMethod("IsInputKey", BindingFlags.Instance | BindingFlags.NonPublic);
			foreach (Keys key in new Keys[] { Keys.Tab, Keys.Left, Keys.Up, Keys.Right, Keys.Down })
				Assert.True((bool)isInputKey.Invoke(main, new object[] { key }), key.ToString());

			main.Show();
			Pump(200);
			Process xdotool = Process.Start("xdotool", "windowfocus " + main.Handle + " key Tab Left a");
			while (!xdotool.HasExited) Pump(20);
			Pump(200);
			// 9, 37 and 65 are the Keys values of Tab, Left and A.
			foreach (string line in new string[] { "key 9 down", "key 9 up", "key 37 down", "key 37 up", "key 65 down", "key 65 up" })
				Assert.Equal(line, emulator.ReadLine());
		}
	}
}
