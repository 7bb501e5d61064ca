using Fusion;
using System.Runtime.InteropServices;

namespace chronicle
{
    /// <summary>
    /// A weapon buff as it is networked: the element level and the temperature level it was
    /// applied at, resolved by <see cref="WeaponBuffResolver"/>.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit, Size = 8)]
    [NetworkStructWeaved(2)]
    public struct WeaponBuffNetworked : INetworkStruct {
        /// <summary>
        /// The element level the buff was applied at - 0 for no buff.
        /// </summary>
        [FieldOffset(0)]
        public byte elementLevel;

        /// <summary>
        /// The temperature level the buff was applied at - negative cold, positive hot.
        /// </summary>
        [FieldOffset(4)]
        public sbyte temperatureLevel;

        public bool IsEmpty {
            get {
                // Only the element level decides emptiness; a temperature on its own does not make
                // a buff.
                return elementLevel == 0;
            }
        }
    }
}
