using System;

namespace Ipp.Core.Helpers {
    /// <summary>
    /// Reverses bytes only on little-endian hosts, so results are big-endian on any platform. 600
    /// becomes 00 00 02 58, and parsing those four bytes gives 600 back.
    /// </summary>
    public static class EndianParser {

        public static Int32 ParseInt32BigEndian(byte[] array, Int32 startIndex) {
            // Checks only the upper bound; a negative startIndex passes this test, and Array.Copy
            // then throws ArgumentOutOfRangeException.
            if(array.Length < startIndex + 4) {
                throw new ArgumentException("array does not have 4 bytes from startIndex for Int32");
            }

            // Copies into a scratch array so that reversing never changes the caller's buffer.
            var bytes =  new byte[4];
            Array.Copy(array, startIndex, bytes, 0, 4);
            
            if(BitConverter.IsLittleEndian) {
                Array.Reverse(bytes);
            }

            return BitConverter.ToInt32(bytes, 0);
        }

        /// <summary>
        /// Same steps with two bytes; FF FE reads as 65534 here and as -2 in ParseShort16BigEndian
        /// below.
        /// </summary>
        public static UInt16 ParseUShort16BigEndian(byte[] array, Int32 startIndex) {
            if (array.Length < startIndex + 2) {
                throw new ArgumentException("array does not have 2 bytes from startIndex for UInt16");
            }

            var bytes = new byte[2];
            Array.Copy(array, startIndex, bytes, 0, 2);

            if (BitConverter.IsLittleEndian) {
                Array.Reverse(bytes);
            }

            return BitConverter.ToUInt16(bytes, 0);
        }

        public static Int16 ParseShort16BigEndian(byte[] array, Int32 startIndex) {
            if (array.Length < startIndex + 2) {
                throw new ArgumentException("array does not have 2 bytes from startIndex for UInt16");
            }

            var bytes = new byte[2];
            Array.Copy(array, startIndex, bytes, 0, 2);

            if (BitConverter.IsLittleEndian) {
                Array.Reverse(bytes);
            }

            return BitConverter.ToInt16(bytes, 0);
        }

        public static byte[] ConvertInt32ToBigEndian(Int32 number) {
            var result = BitConverter.GetBytes(number);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(result);
            return result;
        }

        /// <summary>
        /// Eight bytes; 1 becomes seven zero bytes followed by 01.
        /// </summary>
        public static byte[] ConvertInt64ToBigEndian(Int64 number) {
            var result = BitConverter.GetBytes(number);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(result);
            return result;
        }

        public static byte[] ConvertUInt32ToBigEndian(UInt32 number) {
            var result = BitConverter.GetBytes(number);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(result);
            return result;
        }

        /// <summary>
        /// Two bytes; an OperationId cast to Int16, such as 0x000B, comes out as 00 0B.
        /// </summary>
        public static byte[] ConvertShort16ToBigEndian(Int16 number) {
            var result = BitConverter.GetBytes(number);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(result);
            return result;
        }
    }
}
