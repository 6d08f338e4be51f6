/*
 * Wraps the emulator's COM interface in a managed class that turns each returned HRESULT into an
 * exception. Construction creates the COM object and queries it for IWabbitemu, turning two
 * specific failures into InvalidOperationException; every later call goes through that interface
 * with slot 0. Register state travels as the explicit-layout Z80State class, whose attributed
 * properties and hex type converters present the raw fields for a property grid, and memory is
 * reached through a small accessor object. Dispose releases the COM object, after which the
 * wrapper has nothing to call.
 */
using System;
using System.Runtime.InteropServices;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Windows.Forms;

namespace SelmeTix
{
	public class Wabbitemu : IDisposable
	{
		[Flags]
		public enum MemoryTypes
		{
			None = 0x0,
			Ram = 0x1,
			Archive = 0x2,
			Both = Ram | Archive,
		}

		// Constructor
		public Wabbitemu()
		{
			Object COMObject = null;

			// Constructing a ComImport class asks COM to create the registered object, and a
			// failure surfaces here as COMException.
			try { COMObject = new WabbitemuClass(); }
			catch (COMException ex)
			{
				// The code maps this one HRESULT to a "not running" message; any other COM error
				// is rethrown unchanged.
				if (ex.ErrorCode == -2147221164) throw new System.InvalidOperationException("Wabbitemu is not running.");
				else throw;
			}
			// The cast performs a QueryInterface for IWabbitemu; one specific HRESULT from a
			// failed cast becomes the unregistered message, and everything else is rethrown.
			try { this.ComObject = (IWabbitemu)COMObject; }
			catch (InvalidCastException ex)
			{
				if (Marshal.GetHRForException(ex) == -2147467262) throw new System.InvalidOperationException("IWabbitemu.dll has not been registered.");
				else throw;
			}
		}

		// Properties
		IWabbitemu ComObject;
		/// <summary>
		/// Every call passes this slot, and nothing in the class changes it from 0.
		/// </summary>
		uint Slot = 0;

		public Z80State State
		{
			get
			{
				// ThrowExceptionForHR throws for a failing HRESULT and returns quietly for
				// success, so a failed read throws instead of returning a partial state.
				Z80State State; Marshal.ThrowExceptionForHR(ComObject.GetState(this.Slot, out State));
				return State;
			}

			// The whole register set is written at once, so changing one register means get,
			// modify, then set.
			set { Marshal.ThrowExceptionForHR(ComObject.SetState(this.Slot, value)); }
		}

		public MemoryAccessor Memory
		{
			// Each get builds a new accessor that holds only a reference to this emulator, so it
			// uses the current COM object and must not be used after Dispose.
			get { return new MemoryAccessor(this); }
		}
		public class MemoryAccessor
		{
			// Constructor
			internal MemoryAccessor(Wabbitemu emulator)
			{
				this.Emulator = emulator;
			}

			// Properties
			Wabbitemu Emulator;

			// Methods
			public byte Read(UInt16 address)
			{
				byte Value;
				Marshal.ThrowExceptionForHR(Emulator.ComObject.ReadMem(this.Emulator.Slot, address, out Value));
				return Value;
			}

			public void Write(UInt16 address, byte value)
			{
				Marshal.ThrowExceptionForHR(Emulator.ComObject.WriteMem(this.Emulator.Slot, address, value));
			}

			/// <summary>
			/// Lets memory[0x8000] read a byte and memory[0x8000] = 5 write one, through the same
			/// Read and Write calls.
			/// </summary>
			public byte this[UInt16 address]
			{
				get { return Read(address); }
				set { Write(address, value); }
			}
		}

		// Methods
		public void KeyPress(Keys key)
		{
			// The WinForms key code goes straight through as the vk argument, so the COM side
			// receives Windows virtual-key values.
			Marshal.ThrowExceptionForHR(this.ComObject.KeyPress(this.Slot, key));
		}

		public void KeyRelease(Keys key)
		{
			Marshal.ThrowExceptionForHR(this.ComObject.KeyRelease(this.Slot, key));
		}

		public byte[] GetScreenData()
		{
			// 0x2000 is 8192 bytes, one per pixel of the 128x64 bitmap the front end copies it
			// into.
			byte[] bytes = new byte[0x2000];
			// Pinning fixes the array's address so the COM side can write through a raw pointer;
			// the finally removes the pin even when DrawScreen fails.
			GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
			try { Marshal.ThrowExceptionForHR(this.ComObject.DrawScreen(this.Slot, handle.AddrOfPinnedObject())); }
			finally { handle.Free(); }
			return bytes;
		}

		// IDisposable implementation
		~Wabbitemu()
		{
			this.Dispose();
		}

		public void Dispose()
		{
			// The null check makes repeated Dispose calls do nothing after the first release.
			if (this.ComObject != null)
			{
				Marshal.FinalReleaseComObject(ComObject);
				this.ComObject = null;
			}
		}
	}

	/// <summary>
	/// The emulator's COM class. Creating it with new, not through reflection, lets Mono hand back
	/// a failing CoCreateInstance as the COMException instead of aborting.
	/// </summary>
	[ComImport]
	[Guid("8cc953bc-a879-492b-ad22-a2f4dfcd0e19")]
	class WabbitemuClass
	{
	}

	[ComImport]
	[Guid("13b5c004-4377-4c94-a8f9-efc1fdaeb31c")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IWabbitemu
	{
		/// <summary>
		/// PreserveSig makes each method return its raw HRESULT instead of throwing, and the
		/// wrapper checks it; the method order must match the COM vtable.
		/// </summary>
		[PreserveSig] int ShowMessage();
		[PreserveSig] int GetState(uint uSlot, [MarshalAs(UnmanagedType.LPStruct)] out Z80State state);
		[PreserveSig] int SetState(uint uSlot, [MarshalAs(UnmanagedType.LPStruct)] Z80State state);
		[PreserveSig] int KeyPress(uint uSlot, Keys vk);
		[PreserveSig] int KeyRelease(uint uSlot, Keys vk);
		[PreserveSig] int ReadMem(uint uSlot, UInt16 address, out byte value);
		[PreserveSig] int WriteMem(uint uSlot, UInt16 address, byte value);
		[PreserveSig] int DrawScreen(uint uSlot, IntPtr data);
	}

	/// <summary>
	/// Explicit layout fixes byte offsets for marshalling: twelve 16-bit pairs at 0 to 22, six
	/// bytes at 24 to 29 and a double at 30.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
	public class Z80State
	{
		#region Registers
		/// <summary>
		/// f shares offset 0 with af, so on little-endian hardware it is af's low byte; flag
		/// changes show up in AF and the other way round.
		/// </summary>
		[FieldOffset(0)] byte f;
		[FieldOffset(0)] UInt16 af;
		[FieldOffset(2)] UInt16 bc;
		/// <summary>
		/// hl comes before de in the layout, unlike the order of the properties.
		/// </summary>
		[FieldOffset(4)] UInt16 hl;
		[FieldOffset(6)] UInt16 de;
		[FieldOffset(8)] UInt16 afSh;
		[FieldOffset(10)] UInt16 bcSh;
		[FieldOffset(12)] UInt16 hlSh;
		[FieldOffset(14)] UInt16 deSh;
		[FieldOffset(16)] UInt16 ix;
		[FieldOffset(18)] UInt16 iy;
		[FieldOffset(20)] UInt16 pc;
		[FieldOffset(22)] UInt16 sp;
		[FieldOffset(24)] byte i;
		[FieldOffset(25)] byte r;
		[FieldOffset(26)] byte bus;
		[FieldOffset(27)] byte iff1;
		[FieldOffset(28)] byte iff2;
		[FieldOffset(29)] byte imode;
		[FieldOffset(30)] double seconds;
		#endregion

		#region Flags
		/// <summary>
		/// Each flag setter clears only its own bit and ORs in the new value; for f = 0x42, setting
		/// C gives (0x42 &amp; 0xFE) | 0x01 = 0x43. Bits 0x08 and 0x20 have no property and are
		/// left unchanged.
		/// </summary>
		[Category("Flags")]
		[DisplayName("C")]
		[Description("Carry flag.")]
		public bool FlagC { get { return (this.f & 0x01) != 0; } set { this.f = (byte)((this.f & 0xFE) | (value ? 0x01 : 0x00)); } }
		[Category("Flags")]
		[DisplayName("\tN")]
		[Description("Subtraction flag.")]
		public bool FlagN { get { return (this.f & 0x02) != 0; } set { this.f = (byte)((this.f & 0xFD) | (value ? 0x02 : 0x00)); } }
		[Category("Flags")]
		[DisplayName("\t\tP/V")]
		[Description("Parity/Overflow flag.")]
		public bool FlagPV { get { return (this.f & 0x04) != 0; } set { this.f = (byte)((this.f & 0xFB) | (value ? 0x04 : 0x00)); } }
		[Category("Flags")]
		[DisplayName("\t\t\tH")]
		[Description("BCD half-carry flag.")]
		public bool FlagH { get { return (this.f & 0x10) != 0; } set { this.f = (byte)((this.f & 0xEF) | (value ? 0x10 : 0x00)); } }
		[Category("Flags")]
		[DisplayName("\t\t\t\tZ")]
		[Description("Zero flag.")]
		public bool FlagZ { get { return (this.f & 0x40) != 0; } set { this.f = (byte)((this.f & 0xBF) | (value ? 0x40 : 0x00)); } }
		[Category("Flags")]
		[DisplayName("\t\t\t\t\tS")]
		[Description("Sign flag.")]
		public bool FlagS { get { return (this.f & 0x80) != 0; } set { this.f = (byte)((this.f & 0x7F) | (value ? 0x80 : 0x00)); } }
		#endregion

		#region Register Pairs
		[Category("Register Pairs")]
		[DisplayName("AF")]
		[TypeConverter(typeof(UInt16HexConverter))]
		public UInt16 RegisterAF { get { return this.af; } set { this.af = value; } }
		[Category("Register Pairs")]
		[DisplayName("BC")]
		[TypeConverter(typeof(UInt16HexConverter))]
		public UInt16 RegisterBC { get { return this.bc; } set { this.bc = value; } }
		[Category("Register Pairs")]
		[DisplayName("DE")]
		[TypeConverter(typeof(UInt16HexConverter))]
		public UInt16 RegisterDE { get { return this.de; } set { this.de = value; } }
		[Category("Register Pairs")]
		[DisplayName("HL")]
		[TypeConverter(typeof(UInt16HexConverter))]
		public UInt16 RegisterHL { get { return this.hl; } set { this.hl = value; } }
		[Category("Shadow Register Pairs")]
		[DisplayName("AF'")]
		[TypeConverter(typeof(UInt16HexConverter))]
		public UInt16 ShadowRegisterAF { get { return this.afSh; } set { this.afSh = value; } }
		[Category("Shadow Register Pairs")]
		[DisplayName("BC'")]
		[TypeConverter(typeof(UInt16HexConverter))]
		public UInt16 ShadowRegisterBC { get { return this.bcSh; } set { this.bcSh = value; } }
		[Category("Shadow Register Pairs")]
		[DisplayName("DE'")]
		[TypeConverter(typeof(UInt16HexConverter))]
		public UInt16 ShadowRegisterDE { get { return this.deSh; } set { this.deSh = value; } }
		[Category("Shadow Register Pairs")]
		[DisplayName("HL'")]
		[TypeConverter(typeof(UInt16HexConverter))]
		public UInt16 ShadowRegisterHL { get { return this.hlSh; } set { this.hlSh = value; } }
		#endregion

		#region Special-Purpose Registers
		[Category("Special-Purpose Registers")]
		[DisplayName("\tI")]
		[TypeConverter(typeof(ByteHexConverter))]
		public byte RegisterI { get { return this.i; } set { this.i = value; } }
		[Category("Special-Purpose Registers")]
		[DisplayName("\tR")]
		[TypeConverter(typeof(ByteHexConverter))]
		public byte RegisterR { get { return this.r; } set { this.r = value; } }
		[Category("Special-Purpose Registers")]
		[DisplayName("IX")]
		[TypeConverter(typeof(UInt16HexConverter))]
		public UInt16 RegisterIX { get { return this.ix; } set { this.ix = value; } }
		[Category("Special-Purpose Registers")]
		[DisplayName("IY")]
		[TypeConverter(typeof(UInt16HexConverter))]
		public UInt16 RegisterIY { get { return this.iy; } set { this.iy = value; } }
		[Category("Special-Purpose Registers")]
		[DisplayName("SP")]
		[TypeConverter(typeof(UInt16HexConverter))]
		public UInt16 RegisterSP { get { return this.sp; } set { this.sp = value; } }
		[Category("Special-Purpose Registers")]
		[DisplayName("PC")]
		[TypeConverter(typeof(UInt16HexConverter))]
		public UInt16 RegisterPC { get { return this.pc; } set { this.pc = value; } }
		#endregion

		#region Interrupt Control
		/// <summary>
		/// Any nonzero byte reads as true, and the setter stores only 0 or 1.
		/// </summary>
		[Category("Interrupt Control")]
		[DisplayName("IFF1")]
		public bool InterruptFlipFlop1 { get { return this.iff1 != 0; } set { this.iff1 = (byte)(value ? 1 : 0); } }
		[Category("Interrupt Control")]
		[DisplayName("IFF2")]
		public bool InterruptFlipFlop2 { get { return this.iff2 != 0; } set { this.iff2 = (byte)(value ? 1 : 0); } }
		/// <summary>
		/// Stored as a raw byte with no range check.
		/// </summary>
		[Category("Interrupt Control")]
		[DisplayName("Interrupt Mode")]
		public byte InterruptMode { get { return this.imode; } set { this.imode = value; } }
		#endregion

		// Properties
		[DisplayName("Running Time")]
		public TimeSpan RunningTime { get { return TimeSpan.FromSeconds(this.seconds); } }

		// Custom type converters
		private class UInt16HexConverter : TypeConverter
		{
			public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
			{
				return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
			}

			public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
			{
				return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
			}

			/// <summary>
			/// Text starting with $ is parsed as hex, anything else as decimal, so "$00FF" and
			/// "255" both give 255; text that doesn't parse or exceeds 0xFFFF makes Convert throw.
			/// </summary>
			public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
			{
				string str = value as string;
				if (str != null) return str.StartsWith("$") ? Convert.ToUInt16(str.Substring(1), 16) : Convert.ToUInt16(str);
				else return base.ConvertFrom(context, culture, value);
			}

			public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
			{
				// Always writes $ and four uppercase hex digits, so 255 shows as $00FF and parses
				// back through ConvertFrom.
				return destinationType == typeof(string) ? "$" + ((UInt16)value).ToString("X4") : base.ConvertTo(context, culture, value, destinationType);
			}
		}

		private class ByteHexConverter : TypeConverter
		{
			public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
			{
				return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
			}

			public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
			{
				return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
			}

			public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
			{
				string str = value as string;
				// Same rules as the 16-bit converter but limited to 0 to 255: "$1F" gives 31.
				if (str != null) return str.StartsWith("$") ? Convert.ToByte(str.Substring(1), 16) : Convert.ToByte(str);
				else return base.ConvertFrom(context, culture, value);
			}

			public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
			{
				// Two hex digits, so 10 shows as $0A.
				return destinationType == typeof(string) ? "$" + ((byte)value).ToString("X2") : base.ConvertTo(context, culture, value, destinationType);
			}
		}
	}
}
