/*
 * Wraps a single int as a set of flag bits, where callers pass masks rather than bit positions to
 * SetBit and GetBit. The int lives in one private field that Unity serializes and the
 * DtdSerializeField attribute marks. Serialize and Deserialize write and read it as one Int32, so
 * the two must stay paired. Equality, both operators and GetHashCode all compare that int and
 * nothing else.
 */
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Common
{
    public class BitArray
    {
        [SerializeField]
        [HideInInspector]
        [DtdSerializeField]
        private int _data;


        /// <summary>
        /// -1 has every bit set in two's complement, so each access returns a new instance with all
        /// flags on; because it is a new object, changing it never affects another caller.
        /// </summary>
        public static BitArray Full => new BitArray(-1);

        public int Data
        {
            get => _data;
            set => _data = value;
        }

        public BitArray(int data)
        {
            _data = data;
        }

        public BitArray()
        {
            _data = 0;
        }

        /// <summary>
        /// Two null operands are equal, and exactly one null is unequal; otherwise the ints decide.
        /// ReferenceEquals is used so the null check does not recurse into this operator.
        /// </summary>
        public static bool operator ==(BitArray firstBitArray, BitArray secondBitArray)
        {
            if (ReferenceEquals(firstBitArray, null) || ReferenceEquals(secondBitArray, null))
            {
                return ReferenceEquals(firstBitArray, null) && ReferenceEquals(secondBitArray, null);
            }
            return firstBitArray.Data == secondBitArray.Data;
        }

        public static bool operator !=(BitArray firstBitArray, BitArray secondBitArray)
        {
            if (ReferenceEquals(firstBitArray, null) || ReferenceEquals(secondBitArray, null))
            {
                return !ReferenceEquals(firstBitArray, null) || !ReferenceEquals(secondBitArray, null);
            }
            return firstBitArray.Data != secondBitArray.Data;
        }

        #region Serialize
        public void Serialize(SerializationWriter writer)
        {
            writer.Write(_data);
        }

        public void Deserialize(SerializationReader reader)
        {
            _data = reader.ReadInt32();
        }
        #endregion

        #region Methods
        /// <summary>
        /// bit is a mask, not an index: SetBit(0x5, true) on 0x2 gives 0x7, and SetBit(0x5, false)
        /// then gives 0x2 again. A mask of 0 changes nothing.
        /// </summary>
        public void SetBit(int bit, bool state)
        {
            if (state)
            {
                _data |= bit;
            }
            else
            {
                _data &= ~bit;
            }
        }

        /// <summary>
        /// True when any bit of the mask is set, not all of them: GetBit(0x3) on 0x2 returns true.
        /// </summary>
        public bool GetBit(int bit)
        {
            return (_data & bit) != 0;
        }

        public void Clear()
        {
            _data = 0;
        }

        public void Fill()
        {
            _data = -1;
        }
        #endregion

        #region Equality
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            var bitArray = obj as BitArray;
            if (bitArray == null)
            {
                return false;
            }
            return _data == bitArray.Data;
        }

        public bool Equals(BitArray bitArray)
        {
            if (bitArray == null)
            {
                return false;
            }
            return _data == bitArray.Data;
        }

        /// <summary>
        /// Equal arrays have equal ints, so returning the int keeps hashing consistent with
        /// equality. The hash changes whenever Data changes, so an instance must not be mutated
        /// while it is stored as a key in a hash-based collection.
        /// </summary>
        public override int GetHashCode()
        {
            return _data;
        }
        #endregion
    }
}
