/*
 * Provides operand wrappers and helpers that hold a stored value and convert it to each numeric
 * type on request. MixState multiplies two 64-bit values into a 128-bit result built from 32-bit
 * limbs, keeping the sign separately. Binding sends reads and writes through a ReaderBase held in
 * a reflected field of another object. MemberLoader parses a resolved signature blob into an owner
 * type, parameter types and a calling-convention code. The value classes hold a double, ulong,
 * byte or ushort, narrow it with unchecked casts, and build a new operand on Copy.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

public partial class CodeEmitter
{
  private sealed partial class MixState
  {
    /// <summary>
    /// Schoolbook multiply of two 64-bit magnitudes: each is split into two 32-bit halves, and each
    /// partial product is added at limb i+j, with the carry rippling upward. For example, a = b =
    /// 2^32 gives left = right = [0,1], so only i=j=1 adds 1 at limb 2, which makes FirstBlock 1
    /// and High 0.
    /// </summary>
    public void MixBlocks(ulong a, ulong b)
    {
      uint[] left = new uint[2];
      uint[] right = new uint[2];
      // Only limbs 0 to 3 are used, because the loop below stops carrying at index 4.
      uint[] sum = new uint[5];
      left[0] = (uint) a;
      left[1] = (uint) (a >> 32);
      right[0] = (uint) b;
      right[1] = (uint) (b >> 32);
      for (int i = 0; i < 2; i++)
      {
        for (int j = 0; j < 2; j++)
        {
          ulong product = (ulong) left[i] * (ulong) right[j];
          int index = i + j;
          uint carry = this.AddWithCarry(ref sum[index++], (uint) product);
          // The high half of a 32x32 product is at most 0xFFFFFFFE (0xFFFFFFFF squared is
          // 0xFFFFFFFE00000001), so adding a carry of 1 here cannot wrap.
          carry = this.AddWithCarry(ref sum[index++], (uint) (product >> 32) + carry);
          while (index < 4 && carry != 0U)
            carry = this.AddWithCarry(ref sum[index++], carry);
        }
      }
      // High receives the low 64 bits of the 128-bit product (limbs 0 and 1), and FirstBlock
      // receives the upper 64 bits (limbs 2 and 3).
      this.High = (ulong) sum[0] + ((ulong) sum[1] << 32);
      this.FirstBlock = (ulong) sum[2] + ((ulong) sum[3] << 32);
    }

    public MixState()
    {
    }

    /// <summary>
    /// Multiplies the absolute values, then calls Negate when exactly one input is negative. For
    /// long.MinValue, -a is still long.MinValue, but its cast to ulong is 2^63, which is the
    /// correct magnitude.
    /// </summary>
    public void Transform(long a, long b)
    {
      bool negativeA = a < 0L;
      if (negativeA)
        a = -a;
      bool negativeB = b < 0L;
      if (negativeB)
        b = -b;
      this.MixBlocks((ulong) a, (ulong) b);
      if (negativeA ^ negativeB)
        this.Negate();
    }

    /// <summary>
    /// Adds with 32-bit wraparound and reports a carry when the sum is smaller than the old value.
    /// For example, 0xFFFFFFFF + 2 leaves 1 in target and returns 1.
    /// </summary>
    private uint AddWithCarry(ref uint target, uint addend)
    {
      uint before = target;
      target = target + addend;
      return target >= before ? 0U : 1U;
    }
  }

  private sealed class Binding : Operand
  {
    private object boundInstance;
    private FieldInfo backingField;

    /// <summary>
    /// Loads the current value through the field's ReaderBase. A null value becomes a StringMessage
    /// holding null, and any other value is wrapped by its runtime type.
    /// </summary>
    public override Operand ThrowNotSupported()
    {
      object value = ((ReaderBase) this.backingField.GetValue(this.boundInstance)).Load();
      if (value == null)
        return (Operand) new StringMessage(value);
      return Operand.From(value, value.GetType());
    }

    /// <summary>
    /// Returns this same instance, so a copy shares its storage with the original and later writes
    /// reach both.
    /// </summary>
    public override Operand Copy() => (Operand) this;

    public override void WriteRaw(object value)
    {
      // An operand argument is unwrapped to its raw value before it is stored.
      if (value is Operand operand)
        value = operand.ReadRaw();
      ((ReaderBase) this.backingField.GetValue(this.boundInstance)).Store(value);
    }

    public override object ReadRaw()
    {
      return ((ReaderBase) this.backingField.GetValue(this.boundInstance)).Load();
    }
  }

  private sealed class MemberLoader
  {
    private Type ownerType;
    private uint memberFlags;
    private Type[] parameterTypes;
    private ProxyOptions attributes;

    [SpecialName]
    public CallingConvention CallConvention()
    {
      // The low four bits hold the convention code: 1 to 4 map to explicit conventions, and 0 and
      // 5 to 15 fall back to Winapi.
      switch ((int) this.attributes & 15)
      {
        case 1:
          return CallingConvention.Cdecl;
        case 2:
          return CallingConvention.StdCall;
        case 3:
          return CallingConvention.ThisCall;
        case 4:
          return CallingConvention.FastCall;
        default:
          return CallingConvention.Winapi;
      }
    }

    /// <summary>
    /// The blob starts with one attribute byte. When bit 0x10 is set, a 32-bit flags word follows,
    /// and the low four bits then decide which fields come next.
    /// </summary>
    public static MemberLoader FromSignatureToken(int token, Module module)
    {
      ByteStreamReader reader = new ByteStreamReader(module.ResolveSignature(token));
      MemberLoader loader = new MemberLoader();
      loader.attributes = (ProxyOptions) reader.ReadByte();
      if (((int) loader.attributes & 16) != 0)
        loader.memberFlags = reader.ReadUInt32();
      switch ((int) loader.attributes & 15)
      {
        case 0:
        case 1:
        case 2:
        case 3:
        case 4:
        case 5:
        case 8:
        case 9:
        case 11:
        {
          // In this layout the parameter count comes before the owner type, and the parameter
          // types follow the owner.
          uint parameterCount = reader.ReadUInt32();
          loader.ownerType = reader.ReadType(module);
          loader.parameterTypes = new Type[(int) parameterCount];
          for (int i = 0; i < parameterCount; i++)
            loader.parameterTypes[i] = reader.ReadType(module);
          break;
        }
        // Code 6 carries only an owner type, so parameterTypes stays null.
        case 6:
          loader.ownerType = reader.ReadType(module);
          break;
        case 7:
        // Codes 7 and 10 carry parameter types but no owner type, so OwnerType returns null for
        // them.
        case 10:
        {
          uint count = reader.ReadUInt32();
          loader.parameterTypes = new Type[(int) count];
          for (int i = 0; i < count; i++)
            loader.parameterTypes[i] = reader.ReadType(module);
          break;
        }
        default:
          // Codes 12 to 15 are rejected with a COMException.
          throw new COMException((string) null, -2146233799);
      }
      return loader;
    }

    [SpecialName]
    public Type OwnerType()
    {
      return this.ownerType;
    }

    public MemberLoader()
    {
    }

    [SpecialName]
    public bool IsValid()
    {
      // Code 8 parses like the first group, yet it is not in this list, so IsValid returns false
      // for it, as it does for 6, 7, 10 and above.
      switch ((int) this.attributes & 15)
      {
        case 0:
        case 1:
        case 2:
        case 3:
        case 4:
        case 5:
        case 9:
        case 11:
          return true;
        default:
          return false;
      }
    }

    public Type[] GetParameterTypes()
    {
      return this.parameterTypes;
    }
  }

  private sealed class DoubleValue : ValueBase
  {
    private double number;

    /// <summary>
    /// Convert.ToBoolean returns true for any nonzero value, and also for NaN.
    /// </summary>
    public override bool ReadBoolean() => Convert.ToBoolean(this.number);

    public override int ReadInt32()
    {
      // Casts truncate toward zero: 3.9 gives 3 and -3.9 gives -3.
      return (int) this.number;
    }

    public override short AsInt16() => (short) this.number;

    public override byte ReadByte() => (byte) this.number;

    public override sbyte AsSByte() => (sbyte) this.number;

    public override Operand Copy() => (Operand) new DoubleValue(this.number);

    public override double ReadDouble() => this.number;

    public override ulong AsUInt64() => (ulong) this.number;

    public override void WriteRaw(object value)
    {
      // A non-operand value is unboxed directly, so it must be a boxed double; a boxed int would
      // throw InvalidCastException.
      Operand operand = value as Operand;
      if (operand != null)
        this.number = operand.ReadDouble();
      else
        this.number = (double) value;
    }

    public override uint AsUInt32()
    {
      return (uint) this.number;
    }

    public override object ReadRaw()
    {
      return (object) this.number;
    }

    public override float AsSingle()
    {
      return (float) this.number;
    }

    public override ushort AsUInt16()
    {
      return (ushort) this.number;
    }

    /// <summary>
    /// Converts through ushort, so the fraction is dropped first.
    /// </summary>
    public override char AsChar() => (char) (ushort) this.number;

    public override long AsInt64()
    {
      return (long) this.number;
    }

    public DoubleValue(double a) => this.number = a;
  }

  private sealed class UInt64Source : Operand
  {
    private ulong storedValue;

    public override object ReadRaw() => (object) this.storedValue;

    public override int ReadInt32()
    {
      return (int) this.storedValue;
    }

    public override uint AsUInt32()
    {
      return (uint) this.storedValue;
    }

    public override short AsInt16() => (short) this.storedValue;

    public override ushort AsUInt16()
    {
      return (ushort) this.storedValue;
    }

    public override ulong AsUInt64() => this.storedValue;

    public override byte ReadByte()
    {
      return (byte) this.storedValue;
    }

    public override long AsInt64()
    {
      return (long) this.storedValue;
    }

    /// <summary>
    /// Converts to float or double by numeric value; every other type is left to the base class.
    /// </summary>
    public override Operand CreateSource(Type type)
    {
      if (type == typeof (float))
        return (Operand) new FloatValue((float) this.storedValue);
      if (type == typeof (double))
        return (Operand) new DoubleValue((double) this.storedValue);
      return base.CreateSource(type);
    }

    /// <summary>
    /// Reinterprets the bits as signed, so ulong.MaxValue copies as a LongValue of -1.
    /// </summary>
    public override Operand Copy() => (Operand) new LongValue((long) this.storedValue);

    public override sbyte AsSByte() => (sbyte) this.storedValue;

    /// <summary>
    /// Convert.ToUInt64 throws OverflowException for negative or too-large inputs, for example -1.
    /// </summary>
    public override void WriteRaw(object value)
    {
      Operand operand = value as Operand;
      if (operand != null)
        this.storedValue = operand.AsUInt64();
      else
        this.storedValue = Convert.ToUInt64(value);
    }

    public UInt64Source(ulong a) => this.storedValue = a;
  }

  private sealed class ByteValue : ValueBase
  {
    private byte storedByte;

    public override uint AsUInt32() => (uint) this.storedByte;

    /// <summary>
    /// Convert.ToByte throws OverflowException outside 0 to 255, for example on 300.
    /// </summary>
    public override void WriteRaw(object value)
    {
      Operand operand = value as Operand;
      if (operand != null)
        this.storedByte = operand.ReadByte();
      else
        this.storedByte = Convert.ToByte(value);
    }

    public override short AsInt16() => (short) this.storedByte;

    public override object ReadRaw() => (object) this.storedByte;

    public override ushort AsUInt16() => (ushort) this.storedByte;

    public override ulong AsUInt64() => (ulong) this.storedByte;

    public override byte ReadByte() => this.storedByte;

    /// <summary>
    /// Values above 127 wrap: 200 gives -56.
    /// </summary>
    public override sbyte AsSByte() => (sbyte) this.storedByte;

    public override int ReadInt32() => (int) this.storedByte;

    /// <summary>
    /// The copy widens into an IntValue, so the copy no longer has the byte type.
    /// </summary>
    public override Operand Copy() => (Operand) new IntValue(this.storedByte);

    public override long AsInt64() => (long) this.storedByte;

    public ByteValue(byte a) => this.storedByte = a;
  }

  private sealed class ShortMessage : ValueBase
  {
    private ushort storedUInt16;

    /// <summary>
    /// The copy is an IntValue that holds the same number widened.
    /// </summary>
    public override Operand Copy() => (Operand) new IntValue(this.storedUInt16);

    /// <summary>
    /// Values above 32767 wrap: 65535 gives -1.
    /// </summary>
    public override short AsInt16() => (short) this.storedUInt16;

    public override void WriteRaw(object value)
    {
      Operand operand = value as Operand;
      if (operand != null)
        this.storedUInt16 = operand.AsUInt16();
      else
        this.storedUInt16 = Convert.ToUInt16(value);
    }

    public override byte ReadByte() => (byte) this.storedUInt16;

    public override uint AsUInt32() => (uint) this.storedUInt16;

    public override char AsChar() => (char) (ushort) this.storedUInt16;

    public override ushort AsUInt16() => this.storedUInt16;

    public override sbyte AsSByte() => (sbyte) this.storedUInt16;

    public override ulong AsUInt64() => (ulong) this.storedUInt16;

    public override object ReadRaw() => (object) this.storedUInt16;

    public override long AsInt64() => (long) this.storedUInt16;

    public override int ReadInt32() => (int) this.storedUInt16;

    public ShortMessage(ushort value) => this.storedUInt16 = value;
  }

  private partial class EnumValue : Operand
  {
    private DynamicAccessor innerHandle;
  }
}
