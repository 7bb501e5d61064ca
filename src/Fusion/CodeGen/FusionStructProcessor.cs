/*
 * Gives the networking layer typed access to four game structs kept in raw unmanaged memory, plus
 * a 48-word fixed storage block. Each reader-writer treats its buffer as a packed array: element i
 * starts at i times the struct's byte size, and Read and Write copy the whole struct through a
 * pointer cast. GetElementWordCount reports that same size in 4-byte words, so the byte stride and
 * the word count must stay in step (28 bytes is 7 words, 12 is 3, 8 is 2). GetInstance creates one
 * boxed reader-writer per type on first use and keeps it in a static field for later calls.
 */
namespace Fusion.CodeGen {
  using System;
  using System.Runtime.InteropServices;

  /// <summary>
  /// Element accessor for chronicle.StatusNetworked; the 28 in Read and Write and the 7 from
  /// GetElementWordCount describe one size and must change together if the struct's layout changes.
  /// </summary>
  [WeaverGenerated]
  internal struct StatusNetworkedReaderWriter : IElementReaderWriter<global::chronicle.StatusNetworked> {
    /// <summary>
    /// Null until the first GetInstance call; the struct is then held boxed through the interface
    /// type.
    /// </summary>
    [WeaverGenerated]
    public static IElementReaderWriter<global::chronicle.StatusNetworked> Instance;
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [WeaverGenerated]
    public unsafe global::chronicle.StatusNetworked Read(byte* data, int index) {
      // Element index starts index*28 bytes in, so index 2 begins at byte 56; the caller must keep
      // index within a buffer of at least (index+1)*28 bytes, because the cast reads those bytes
      // directly.
      return *(global::chronicle.StatusNetworked*)(data + (index * 28));
    }

    /// <summary>
    /// Write overwrites all 28 bytes of slot index with val, using the same offset rule as Read so
    /// a value written at an index reads back unchanged.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [WeaverGenerated]
    public unsafe void Write(byte* data, int index, global::chronicle.StatusNetworked val) {
      *(global::chronicle.StatusNetworked*)(data + (index * 28)) = val;
    }

    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [WeaverGenerated]
    public int GetElementWordCount()
    {
      // 7 words of 4 bytes each equals the 28-byte stride used in Read and Write.
      return 7;
    }

    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [WeaverGenerated]
    public int GetElementHashCode(global::chronicle.StatusNetworked val) {
      // Delegates to the element type's own GetHashCode; the element's position in the buffer does
      // not enter the hash.
      return val.GetHashCode();
    }

    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [WeaverGenerated]
    public static IElementReaderWriter<global::chronicle.StatusNetworked> GetInstance() {
      // The first call allocates and stores the instance; every later call returns that stored
      // one.
      if (Instance == null) {
        Instance = new StatusNetworkedReaderWriter();
      }
      return Instance;
    }
  }

  /// <summary>
  /// Same pattern for chronicle.WeaponBuffNetworked with an 8-byte stride, matching the 2 words
  /// returned by GetElementWordCount.
  /// </summary>
  [WeaverGenerated]
  internal struct WeaponBuffNetworkedReaderWriter : IElementReaderWriter<global::chronicle.WeaponBuffNetworked> {
    [WeaverGenerated]
    public static IElementReaderWriter<global::chronicle.WeaponBuffNetworked> Instance;
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [WeaverGenerated]
    public unsafe global::chronicle.WeaponBuffNetworked Read(byte* data, int index) {
      // Index 3 maps to byte offset 24.
      return *(global::chronicle.WeaponBuffNetworked*)(data + (index * 8));
    }

    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [WeaverGenerated]
    public unsafe void Write(byte* data, int index, global::chronicle.WeaponBuffNetworked val) {
      *(global::chronicle.WeaponBuffNetworked*)(data + (index * 8)) = val;
    }

    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [WeaverGenerated]
    public int GetElementWordCount()
    {
      // 2 words of 4 bytes match the 8-byte stride in Read and Write.
      return 2;
    }

    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [WeaverGenerated]
    public int GetElementHashCode(global::chronicle.WeaponBuffNetworked val) {
      return val.GetHashCode();
    }

    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [WeaverGenerated]
    public static IElementReaderWriter<global::chronicle.WeaponBuffNetworked> GetInstance() {
      if (Instance == null) {
        Instance = new WeaponBuffNetworkedReaderWriter();
      }
      return Instance;
    }
  }

  /// <summary>
  /// Same pattern for the nested PerkState.PerkStateNetworked, also 8 bytes or 2 words per element.
  /// </summary>
  [WeaverGenerated]
  internal struct PerkStateNetworkedReaderWriter : IElementReaderWriter<global::chronicle.PerkState.PerkStateNetworked> {
    [WeaverGenerated]
    public static IElementReaderWriter<global::chronicle.PerkState.PerkStateNetworked> Instance;
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [WeaverGenerated]
    public unsafe global::chronicle.PerkState.PerkStateNetworked Read(byte* data, int index) {
      // Offsets follow index*8, so slot 0 begins at the buffer start.
      return *(global::chronicle.PerkState.PerkStateNetworked*)(data + (index * 8));
    }

    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [WeaverGenerated]
    public unsafe void Write(byte* data, int index, global::chronicle.PerkState.PerkStateNetworked val) {
      *(global::chronicle.PerkState.PerkStateNetworked*)(data + (index * 8)) = val;
    }

    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [WeaverGenerated]
    public int GetElementWordCount()
    {
      return 2;
    }

    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [WeaverGenerated]
    public int GetElementHashCode(global::chronicle.PerkState.PerkStateNetworked val) {
      return val.GetHashCode();
    }

    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [WeaverGenerated]
    public static IElementReaderWriter<global::chronicle.PerkState.PerkStateNetworked> GetInstance() {
      if (Instance == null) {
        Instance = new PerkStateNetworkedReaderWriter();
      }
      return Instance;
    }
  }

  /// <summary>
  /// Same pattern for the nested Skill.SkillNetworked with a 12-byte stride, or 3 words.
  /// </summary>
  [WeaverGenerated]
  internal struct SkillNetworkedReaderWriter : IElementReaderWriter<global::chronicle.Skill.SkillNetworked> {
    [WeaverGenerated]
    public static IElementReaderWriter<global::chronicle.Skill.SkillNetworked> Instance;
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [WeaverGenerated]
    public unsafe global::chronicle.Skill.SkillNetworked Read(byte* data, int index) {
      // Index 4 maps to byte offset 48.
      return *(global::chronicle.Skill.SkillNetworked*)(data + (index * 12));
    }

    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [WeaverGenerated]
    public unsafe void Write(byte* data, int index, global::chronicle.Skill.SkillNetworked val) {
      *(global::chronicle.Skill.SkillNetworked*)(data + (index * 12)) = val;
    }

    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [WeaverGenerated]
    public int GetElementWordCount()
    {
      // 3 words of 4 bytes match the 12-byte stride.
      return 3;
    }

    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [WeaverGenerated]
    public int GetElementHashCode(global::chronicle.Skill.SkillNetworked val) {
      return val.GetHashCode();
    }

    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [WeaverGenerated]
    public static IElementReaderWriter<global::chronicle.Skill.SkillNetworked> GetInstance() {
      if (Instance == null) {
        Instance = new SkillNetworkedReaderWriter();
      }
      return Instance;
    }
  }

  /// <summary>
  /// Opaque block of 48 ints with explicit layout; the 48 in the attribute must agree with
  /// FixedBuffer's 192-byte size, since 48 × 4 = 192.
  /// </summary>
  [NetworkStructWeaved(48)]
  [System.Serializable]
  [StructLayout(LayoutKind.Explicit)]
  [WeaverGenerated]
  internal unsafe struct FixedStorage48 : INetworkStruct {
    /// <summary>
    /// Data spans the whole block from offset 0, and its one declared int sits at byte 0, so int k
    /// of the storage lies at byte 4k.
    /// </summary>
    [FieldOffset(0)]
    [WeaverGenerated]
    public FixedStorage48.FixedBuffer Data;
    /// <summary>
    /// _1 through _47 overlay ints 1 to 47 of Data at offsets 4 through 188, so the struct exposes
    /// 48 ints in all; [NonSerialized] keeps these overlays out of serialization.
    /// </summary>
    [NonSerialized]
    [FieldOffset(4)]
    [WeaverGenerated]
    private int _1;
    [NonSerialized]
    [FieldOffset(8)]
    [WeaverGenerated]
    private int _2;
    [NonSerialized]
    [FieldOffset(12)]
    [WeaverGenerated]
    private int _3;
    [NonSerialized]
    [FieldOffset(16)]
    [WeaverGenerated]
    private int _4;
    [NonSerialized]
    [FieldOffset(20)]
    [WeaverGenerated]
    private int _5;
    [NonSerialized]
    [FieldOffset(24)]
    [WeaverGenerated]
    private int _6;
    [NonSerialized]
    [FieldOffset(28)]
    [WeaverGenerated]
    private int _7;
    [NonSerialized]
    [FieldOffset(32)]
    [WeaverGenerated]
    private int _8;
    [NonSerialized]
    [FieldOffset(36)]
    [WeaverGenerated]
    private int _9;
    [NonSerialized]
    [FieldOffset(40)]
    [WeaverGenerated]
    private int _10;
    [NonSerialized]
    [FieldOffset(44)]
    [WeaverGenerated]
    private int _11;
    [NonSerialized]
    [FieldOffset(48)]
    [WeaverGenerated]
    private int _12;
    [NonSerialized]
    [FieldOffset(52)]
    [WeaverGenerated]
    private int _13;
    [NonSerialized]
    [FieldOffset(56)]
    [WeaverGenerated]
    private int _14;
    [NonSerialized]
    [FieldOffset(60)]
    [WeaverGenerated]
    private int _15;
    [NonSerialized]
    [FieldOffset(64)]
    [WeaverGenerated]
    private int _16;
    [NonSerialized]
    [FieldOffset(68)]
    [WeaverGenerated]
    private int _17;
    [NonSerialized]
    [FieldOffset(72)]
    [WeaverGenerated]
    private int _18;
    [NonSerialized]
    [FieldOffset(76)]
    [WeaverGenerated]
    private int _19;
    [NonSerialized]
    [FieldOffset(80)]
    [WeaverGenerated]
    private int _20;
    [NonSerialized]
    [FieldOffset(84)]
    [WeaverGenerated]
    private int _21;
    [NonSerialized]
    [FieldOffset(88)]
    [WeaverGenerated]
    private int _22;
    [NonSerialized]
    [FieldOffset(92)]
    [WeaverGenerated]
    private int _23;
    [NonSerialized]
    [FieldOffset(96)]
    [WeaverGenerated]
    private int _24;
    [NonSerialized]
    [FieldOffset(100)]
    [WeaverGenerated]
    private int _25;
    [NonSerialized]
    [FieldOffset(104)]
    [WeaverGenerated]
    private int _26;
    [NonSerialized]
    [FieldOffset(108)]
    [WeaverGenerated]
    private int _27;
    [NonSerialized]
    [FieldOffset(112)]
    [WeaverGenerated]
    private int _28;
    [NonSerialized]
    [FieldOffset(116)]
    [WeaverGenerated]
    private int _29;
    [NonSerialized]
    [FieldOffset(120)]
    [WeaverGenerated]
    private int _30;
    [NonSerialized]
    [FieldOffset(124)]
    [WeaverGenerated]
    private int _31;
    [NonSerialized]
    [FieldOffset(128)]
    [WeaverGenerated]
    private int _32;
    [NonSerialized]
    [FieldOffset(132)]
    [WeaverGenerated]
    private int _33;
    [NonSerialized]
    [FieldOffset(136)]
    [WeaverGenerated]
    private int _34;
    [NonSerialized]
    [FieldOffset(140)]
    [WeaverGenerated]
    private int _35;
    [NonSerialized]
    [FieldOffset(144)]
    [WeaverGenerated]
    private int _36;
    [NonSerialized]
    [FieldOffset(148)]
    [WeaverGenerated]
    private int _37;
    [NonSerialized]
    [FieldOffset(152)]
    [WeaverGenerated]
    private int _38;
    [NonSerialized]
    [FieldOffset(156)]
    [WeaverGenerated]
    private int _39;
    [NonSerialized]
    [FieldOffset(160)]
    [WeaverGenerated]
    private int _40;
    [NonSerialized]
    [FieldOffset(164)]
    [WeaverGenerated]
    private int _41;
    [NonSerialized]
    [FieldOffset(168)]
    [WeaverGenerated]
    private int _42;
    [NonSerialized]
    [FieldOffset(172)]
    [WeaverGenerated]
    private int _43;
    [NonSerialized]
    [FieldOffset(176)]
    [WeaverGenerated]
    private int _44;
    [NonSerialized]
    [FieldOffset(180)]
    [WeaverGenerated]
    private int _45;
    [NonSerialized]
    [FieldOffset(184)]
    [WeaverGenerated]
    private int _46;
    /// <summary>
    /// _47 at offset 188 covers the last 4 bytes, ending exactly at the 192-byte size.
    /// </summary>
    [NonSerialized]
    [FieldOffset(188)]
    [WeaverGenerated]
    private int _47;
    /// <summary>
    /// Size=192 reserves 48 ints although only one field is declared; UnsafeValueType flags that
    /// code reads and writes past that field within the reserved size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size=192)]
    [System.Runtime.CompilerServices.UnsafeValueType()]
    [WeaverGenerated]
    public struct FixedBuffer {
      /// <summary>
      /// Only int 0 of the block is named; the other 47 exist through the explicit Size.
      /// </summary>
      [WeaverGenerated]
      public int FixedElementField;
    }
  }
}
