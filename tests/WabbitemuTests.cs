using System;
using System.Windows.Forms;
using SelmeTix;
using Xunit;

public class WabbitemuTests
{
	static byte[] Lcd()
	{
		byte[] lcd = new byte[0x2000];
		for (int i = 0; i < lcd.Length; i++) lcd[i] = (byte)(i * 7);
		return lcd;
	}

	[Fact]
	public void RefusesToAttachWithNoEmulatorRunning()
	{
		InvalidOperationException ex = Assert.Throws<InvalidOperationException>(() => new Wabbitemu());
		Assert.Equal("Wabbitemu is not running.", ex.Message);
	}

	[Fact]
	public void StateReachesTheEmulatorWhenAssignedBack()
	{
		using (new StandInEmulator(Lcd()))
		using (Wabbitemu wabbit = new Wabbitemu())
		using (Wabbitemu other = new Wabbitemu())
		{
			Z80State state = wabbit.State;
			state.RegisterHL = 0xBEEF;
			state.FlagZ = true;
			state.InterruptMode = 2;
			// Only this assignment sends the state, so the PC change made afterwards is not seen
			// by the other instance, which still reads 0.
			wabbit.State = state;
			state.RegisterPC = 0x4000;

			Z80State read = other.State;
			Assert.Equal(0xBEEF, read.RegisterHL);
			Assert.True(read.FlagZ);
			Assert.Equal(2, read.InterruptMode);
			Assert.Equal(0, read.RegisterPC);
		}
	}

	[Fact]
	public void MemoryScreenAndKeysGoThroughTheEmulator()
	{
		byte[] lcd = Lcd();
		using (StandInEmulator emulator = new StandInEmulator(lcd))
		{
			Wabbitemu wabbit = new Wabbitemu();
			wabbit.Memory[0xFFFF] = 0x5A;
			wabbit.Memory.Write(0x8000, 0xC9);
			Assert.Equal(0x5A, wabbit.Memory.Read(0xFFFF));
			Assert.Equal(0xC9, wabbit.Memory[0x8000]);
			// An address that was never written reads 0.
			Assert.Equal(0, wabbit.Memory[0x8001]);

			Assert.Equal(lcd, wabbit.GetScreenData());

			wabbit.KeyPress(Keys.Enter);
			wabbit.KeyRelease(Keys.Enter);
			Assert.Equal("key 13 down", emulator.ReadLine());
			Assert.Equal("key 13 up", emulator.ReadLine());

			// A second Dispose must not throw.
			wabbit.Dispose();
			wabbit.Dispose();
		}
	}
}
