using System.Runtime.InteropServices;
using Fusion;
using UnityEngine;

namespace chronicle{
    /// <summary>
    /// Explicit 28-byte layout matches 7 weaved words of 4 bytes; the bool and byte each take a
    /// full 4-byte slot, so the offsets must stay multiples of 4.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 28)]
    [NetworkStructWeaved(7)]
    public struct DashInfo : INetworkStruct {
        /* Distance of the dash in unity units */
        [FieldOffset(0)]
        public float distance;
        /* Duration of the dash */
        [FieldOffset(4)]
        public float duration;
        /* Whether or not this dash can be used in the air */
        [FieldOffset(8)]
        public bool airDash;
        /* How often can this dash be repeated in the air */
        [FieldOffset(12)]
        public byte maxAirRepeats;
        /* Additional instante distance upon activation on walking uphill  */
        [FieldOffset(16)]
        public float upSlopeAssist;
        /* Vertical speed towards the ground applied over the duration of the dash, in order for it to stick on to slope */
        [FieldOffset(20)]
        public float groundStick;
        /* The min dot product between ground normal and face normal below which the groundStick will be applied */
        [FieldOffset(24)]
        public float minGroundDot;

        /// <summary>
        /// Slope settings are fixed defaults here; callers only choose distance, duration and air
        /// behaviour, and maxAirRepeats defaults to no air repeats.
        /// </summary>
        public static DashInfo createDash(float _distace, float _duration, bool _airDash, byte _maxAirRepeats = 0){
            return new DashInfo{
                distance = _distace, 
                duration = _duration, 
                airDash = _airDash,
                maxAirRepeats = _maxAirRepeats,
                upSlopeAssist = .15f,
                groundStick = 1.5f,
                minGroundDot = .5f
            };
        }
    }
}
