/*
 * Checks that Z80State's flags are single bits of AF's low byte. It also checks that the registers
 * can be edited in hex through the component model that a PropertyGrid uses.
 */
using System;
using System.ComponentModel;
using SelmeTix;
using Xunit;

public class Z80StateTests
{
	[Fact]
	public void FlagsAreBitsOfTheLowByteOfAF()
	{
		Z80State state = new Z80State();
		// The low byte 0x34 is 0011 0100, so of the six flags only PV (bit 2) and H (bit 4) are
		// set.
		state.RegisterAF = 0x1234;
		Assert.Equal(new bool[] { false, false, true, true, false, false }, new bool[] { state.FlagC, state.FlagN, state.FlagPV, state.FlagH, state.FlagZ, state.FlagS });

		state.RegisterAF = 0x0000;
		// Each flag adds its own bit: C 0x01, N 0x02, PV 0x04, H 0x10, Z 0x40, S 0x80. Bits 3 and
		// 5 stay clear.
		state.FlagC = true; Assert.Equal(0x0001, state.RegisterAF);
		state.FlagN = true; Assert.Equal(0x0003, state.RegisterAF);
		state.FlagPV = true; Assert.Equal(0x0007, state.RegisterAF);
		state.FlagH = true; Assert.Equal(0x0017, state.RegisterAF);
		state.FlagZ = true; Assert.Equal(0x0057, state.RegisterAF);
		state.FlagS = true; Assert.Equal(0x00D7, state.RegisterAF);

		state.RegisterAF = 0xFFFF;
		// Clearing C and Z removes 0x01 and 0x40 from 0xFFFF, leaving 0xFFBE with the high byte
		// untouched.
		state.FlagC = false; state.FlagZ = false;
		Assert.Equal(0xFFBE, state.RegisterAF);
	}

	[Fact]
	public void PropertyGridEditsRegistersInHex()
	{
		Z80State state = new Z80State();
		PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(state);
		PropertyDescriptor pc = properties["RegisterPC"], i = properties["RegisterI"];
		Assert.Equal("Special-Purpose Registers", pc.Category);
		Assert.Equal("PC", pc.DisplayName);

		// A $ prefix means hex in either case, and plain digits mean decimal. Output is $ followed
		// by four digits for the 16-bit PC and two for the 8-bit I.
		pc.SetValue(state, pc.Converter.ConvertFrom("$1a2B"));
		Assert.Equal(0x1A2B, state.RegisterPC);
		pc.SetValue(state, pc.Converter.ConvertFrom("255"));
		Assert.Equal("$00FF", pc.Converter.ConvertTo(pc.GetValue(state), typeof(string)));
		Assert.Throws<FormatException>(() => pc.Converter.ConvertFrom("$12G4"));
		Assert.Throws<OverflowException>(() => pc.Converter.ConvertFrom("65536"));

		i.SetValue(state, i.Converter.ConvertFrom("$fe"));
		Assert.Equal(0xFE, state.RegisterI);
		i.SetValue(state, i.Converter.ConvertFrom("10"));
		Assert.Equal("$0A", i.Converter.ConvertTo(i.GetValue(state), typeof(string)));
		Assert.Throws<OverflowException>(() => i.Converter.ConvertFrom("$100"));
	}
}
