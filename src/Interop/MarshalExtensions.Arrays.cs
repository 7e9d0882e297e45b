/*
 * Converts decimal, double and float arrays of one to three dimensions to and from raw byte
 * arrays, and converts structs to and from bytes or unmanaged memory. Each array conversion pins
 * the managed array with a GCHandle, takes the address of element 0, does a single block copy of
 * Length times element size bytes, and frees the handle in a finally block. Multidimensional
 * arrays store their elements contiguously in row-major order, so the same block copy works for
 * every rank. The Read methods first allocate the result from the given lengths and call
 * EnsureBufferFits before copying, so a buffer can fill at most the whole array.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SyriVik.Interop {
    public static partial class MarshalExtensions {
        //////////////////////////////////////////////////////
        /// decimal
        //////////////////////////////////////////////////////	
        public static byte[] MarshalToByteArray(this decimal[] decimals) {
            // Pinning stops the garbage collector from moving the array while its raw address is
            // in use by the copy below.
            var pinnedArray = GCHandle.Alloc(decimals, GCHandleType.Pinned);

            try {
                IntPtr pointer = Marshal.UnsafeAddrOfPinnedArrayElement(decimals, 0);
                // Marshal.SizeOf gives 16 bytes for decimal, so a decimal[3] yields a 48-byte
                // array; an empty array yields an empty byte array.
                int size = decimals.Length*Marshal.SizeOf(typeof (decimal));
                var bytes = new byte[size];
                Marshal.Copy(pointer, bytes, 0, size);
                return bytes;
            } finally {
                // Freeing in finally releases the pin even when the copy throws, so the array
                // never stays pinned.
                pinnedArray.Free();
            }
        }

        public static byte[] MarshalToByteArray(this decimal[,] decimals) {
            var pinnedArray = GCHandle.Alloc(decimals, GCHandleType.Pinned);

            try {
                // For a rectangular array, element 0 is [0,0] and the rest follow row by row, so
                // decimal[2,3] gives 6*16 = 96 bytes with [0,2] at offset 32 and [1,0] at offset
                // 48.
                IntPtr pointer = Marshal.UnsafeAddrOfPinnedArrayElement(decimals, 0);
                int size = decimals.Length*Marshal.SizeOf(typeof (decimal));
                var bytes = new byte[size];
                Marshal.Copy(pointer, bytes, 0, size);
                return bytes;
            } finally {
                pinnedArray.Free();
            }
        }

        public static byte[] MarshalToByteArray(this decimal[,,] decimals) {
            var pinnedArray = GCHandle.Alloc(decimals, GCHandleType.Pinned);

            try {
                // The last index varies fastest here too, so [0,0,1] directly follows [0,0,0] in
                // the output.
                IntPtr pointer = Marshal.UnsafeAddrOfPinnedArrayElement(decimals, 0);
                int size = decimals.Length*Marshal.SizeOf(typeof (decimal));
                var bytes = new byte[size];
                Marshal.Copy(pointer, bytes, 0, size);
                return bytes;
            } finally {
                pinnedArray.Free();
            }
        }

        public static decimal[] ReadOneDimensiondecimalArray(this byte[] buffer,
                                                                        uint arrayLength) {
            // The lengths are uint, so a negative size cannot be requested; the new array starts
            // as all zeros, which matters when the buffer is shorter.
            var result = new decimal[arrayLength];
            GCHandle pinnedArray = GCHandle.Alloc(result, GCHandleType.Pinned);

            try {
                // The check sits inside try so the pin is still freed if it throws; a buffer
                // shorter than the array fills only the leading elements, e.g. 32 bytes into
                // decimal[3] set [0] and [1] and leave [2] zero.
                EnsureBufferFits(buffer, result, typeof (decimal));
                IntPtr pointer = Marshal.UnsafeAddrOfPinnedArrayElement(result, 0);
                // The copy count comes from the buffer, not the array, which is why
                // EnsureBufferFits must run first to keep the write inside the array.
                Marshal.Copy(buffer, 0, pointer, buffer.Length);
                return result;
            } finally {
                pinnedArray.Free();
            }
        }

        public static decimal[,] ReadTwoDimensiondecimalArray(this byte[] buffer,
                                                                         uint length1,
                                                                         uint length2) {
            // Elements from the buffer land row by row, so for [2,3] the bytes at offset 48 become
            // [1,0].
            var result = new decimal[length1,length2];
            GCHandle pinnedArray = GCHandle.Alloc(result, GCHandleType.Pinned);

            try {
                // Capacity here is length1*length2*16 bytes, e.g. 2 by 3 allows up to 96.
                EnsureBufferFits(buffer, result, typeof (decimal));
                IntPtr pointer = Marshal.UnsafeAddrOfPinnedArrayElement(result, 0);
                Marshal.Copy(buffer, 0, pointer, buffer.Length);
                return result;
            } finally {
                pinnedArray.Free();
            }
        }

        public static decimal[,,] ReadThreeDimensiondecimalArray(this byte[] buffer,
                                                                            uint length1,
                                                                            uint length2,
                                                                            uint length3) {
            var result = new decimal[length1,length2,length3];
            GCHandle pinnedArray = GCHandle.Alloc(result, GCHandleType.Pinned);

            try {
                // Capacity is the product of the three lengths times 16, e.g. 2 by 2 by 2 allows
                // up to 128 bytes.
                EnsureBufferFits(buffer, result, typeof (decimal));
                IntPtr pointer = Marshal.UnsafeAddrOfPinnedArrayElement(result, 0);
                Marshal.Copy(buffer, 0, pointer, buffer.Length);
                return result;
            } finally {
                pinnedArray.Free();
            }
        }

        /// <summary>
        ///     doubleの配列をbyte配列に変換する
        /// </summary>
        /// <param name="doubles"></param>
        /// <returns></returns>
        public static byte[] MarshalToByteArray(this double[] doubles) {
            var pinnedArray = GCHandle.Alloc(doubles, GCHandleType.Pinned);

            try {
                IntPtr pointer = Marshal.UnsafeAddrOfPinnedArrayElement(doubles, 0);
                // Each double is 8 bytes, so double[4] becomes 32 bytes.
                int size = doubles.Length*Marshal.SizeOf(typeof (double));
                var bytes = new byte[size];
                Marshal.Copy(pointer, bytes, 0, size);
                return bytes;
            } finally {
                pinnedArray.Free();
            }
        }

        public static byte[] MarshalToByteArray(this double[,] doubles) {
            var pinnedArray = GCHandle.Alloc(doubles, GCHandleType.Pinned);

            try {
                IntPtr pointer = Marshal.UnsafeAddrOfPinnedArrayElement(doubles, 0);
                // double[2,3] becomes 48 bytes, row 1 starting at offset 24.
                int size = doubles.Length*Marshal.SizeOf(typeof (double));
                var bytes = new byte[size];
                Marshal.Copy(pointer, bytes, 0, size);
                return bytes;
            } finally {
                pinnedArray.Free();
            }
        }

        public static byte[] MarshalToByteArray(this double[,,] doubles) {
            var pinnedArray = GCHandle.Alloc(doubles, GCHandleType.Pinned);

            try {
                IntPtr pointer = Marshal.UnsafeAddrOfPinnedArrayElement(doubles, 0);
                // The product of all three lengths times 8 gives the byte count.
                int size = doubles.Length*Marshal.SizeOf(typeof (double));
                var bytes = new byte[size];
                Marshal.Copy(pointer, bytes, 0, size);
                return bytes;
            } finally {
                pinnedArray.Free();
            }
        }

        public static double[] ReadOneDimensionDoubleArray(this byte[] buffer,
                                                                  uint arrayLength) {
            var result = new double[arrayLength];
            GCHandle pinnedArray = GCHandle.Alloc(result, GCHandleType.Pinned);

            try {
                // A buffer of 16 bytes into double[4] fills [0] and [1] and leaves the rest zero.
                EnsureBufferFits(buffer, result, typeof (double));
                IntPtr pointer = Marshal.UnsafeAddrOfPinnedArrayElement(result, 0);
                Marshal.Copy(buffer, 0, pointer, buffer.Length);
                return result;
            } finally {
                pinnedArray.Free();
            }
        }

        public static double[,] ReadTwoDimensionDoubleArray(this byte[] buffer,
                                                                 uint length1,
                                                                 uint length2) {
            var result = new double[length1,length2];
            GCHandle pinnedArray = GCHandle.Alloc(result, GCHandleType.Pinned);

            try {
                // Capacity is length1*length2*8 bytes.
                EnsureBufferFits(buffer, result, typeof (double));
                IntPtr pointer = Marshal.UnsafeAddrOfPinnedArrayElement(result, 0);
                Marshal.Copy(buffer, 0, pointer, buffer.Length);
                return result;
            } finally {
                pinnedArray.Free();
            }
        }

        public static double[,,] ReadThreeDimensionDoubleArray(this byte[] buffer,
                                                                      uint length1,
                                                                      uint length2,
                                                                      uint length3) {
            var result = new double[length1,length2,length3];
            GCHandle pinnedArray = GCHandle.Alloc(result, GCHandleType.Pinned);

            try {
                // Capacity is length1*length2*length3*8 bytes.
                EnsureBufferFits(buffer, result, typeof (double));
                IntPtr pointer = Marshal.UnsafeAddrOfPinnedArrayElement(result, 0);
                Marshal.Copy(buffer, 0, pointer, buffer.Length);
                return result;
            } finally {
                pinnedArray.Free();
            }
        }

        //////////////////////////////////////////////////////
        /// FLOAT
        //////////////////////////////////////////////////////	
        public static byte[] MarshalToByteArray(this float[] floats) {
            var pinnedArray = GCHandle.Alloc(floats, GCHandleType.Pinned);

            try {
                IntPtr pointer = Marshal.UnsafeAddrOfPinnedArrayElement(floats, 0);
                // Each float is 4 bytes, so float[5] becomes 20 bytes.
                int size = floats.Length*Marshal.SizeOf(typeof (float));
                var bytes = new byte[size];
                Marshal.Copy(pointer, bytes, 0, size);
                return bytes;
            } finally {
                pinnedArray.Free();
            }
        }

        public static byte[] MarshalToByteArray(this float[,] floats) {
            var pinnedArray = GCHandle.Alloc(floats, GCHandleType.Pinned);

            try {
                IntPtr pointer = Marshal.UnsafeAddrOfPinnedArrayElement(floats, 0);
                // float[2,3] becomes 24 bytes, row 1 starting at offset 12.
                int size = floats.Length*Marshal.SizeOf(typeof (float));
                var bytes = new byte[size];
                Marshal.Copy(pointer, bytes, 0, size);
                return bytes;
            } finally {
                pinnedArray.Free();
            }
        }

        public static byte[] MarshalToByteArray(this float[,,] floats) {
            var pinnedArray = GCHandle.Alloc(floats, GCHandleType.Pinned);

            try {
                IntPtr pointer = Marshal.UnsafeAddrOfPinnedArrayElement(floats, 0);
                // The product of all three lengths times 4 gives the byte count.
                int size = floats.Length*Marshal.SizeOf(typeof (float));
                var bytes = new byte[size];
                Marshal.Copy(pointer, bytes, 0, size);
                return bytes;
            } finally {
                pinnedArray.Free();
            }
        }

        public static float[] ReadOneDimensionfloatArray(this byte[] buffer,
                                                                uint arrayLength) {
            var result = new float[arrayLength];
            GCHandle pinnedArray = GCHandle.Alloc(result, GCHandleType.Pinned);

            try {
                // A 12-byte buffer into float[5] fills [0] through [2] and leaves [3] and [4]
                // zero.
                EnsureBufferFits(buffer, result, typeof (float));
                IntPtr pointer = Marshal.UnsafeAddrOfPinnedArrayElement(result, 0);
                Marshal.Copy(buffer, 0, pointer, buffer.Length);
                return result;
            } finally {
                pinnedArray.Free();
            }
        }

        public static float[,] ReadTwoDimensionfloatArray(this byte[] buffer,
                                                               uint length1,
                                                               uint length2) {
            var result = new float[length1,length2];
            GCHandle pinnedArray = GCHandle.Alloc(result, GCHandleType.Pinned);

            try {
                // Capacity is length1*length2*4 bytes.
                EnsureBufferFits(buffer, result, typeof (float));
                IntPtr pointer = Marshal.UnsafeAddrOfPinnedArrayElement(result, 0);
                Marshal.Copy(buffer, 0, pointer, buffer.Length);
                return result;
            } finally {
                pinnedArray.Free();
            }
        }

        public static float[,,] ReadThreeDimensionfloatArray(this byte[] buffer,
                                                                    uint length1,
                                                                    uint length2,
                                                                    uint length3) {
            var result = new float[length1,length2,length3];
            GCHandle pinnedArray = GCHandle.Alloc(result, GCHandleType.Pinned);

            try {
                // Capacity is length1*length2*length3*4 bytes.
                EnsureBufferFits(buffer, result, typeof (float));
                IntPtr pointer = Marshal.UnsafeAddrOfPinnedArrayElement(result, 0);
                Marshal.Copy(buffer, 0, pointer, buffer.Length);
                return result;
            } finally {
                pinnedArray.Free();
            }
        }

        //////////////////////////////////////////////////////
        /// Struct
        //////////////////////////////////////////////////////
        public static byte[] MarshalToByteArray<T>(this T @struct) where T : struct {
            // Marshal.SizeOf returns the unmanaged, marshaled size of T, so the byte layout
            // follows T's marshaling rules rather than its managed layout.
            var size = Marshal.SizeOf(typeof (T));
            var bytes = new byte[size];
            GCHandle memAddress = GCHandle.Alloc(bytes, GCHandleType.Pinned);

            // The false argument means no earlier contents at the target are released, which fits
            // because the byte array is freshly allocated.
            Marshal.StructureToPtr(@struct, memAddress.AddrOfPinnedObject(), false);
            memAddress.Free();

            return bytes;
        }

        public static T MarshalToStruct<T>(this byte[] bytes) where T : struct {
            GCHandle memAddress = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            // PtrToStructure builds a boxed T from the bytes at the start of the array, and the
            // cast unboxes it into the returned value.
            var result = (T) Marshal.PtrToStructure(memAddress.AddrOfPinnedObject(), typeof (T));
            memAddress.Free();
            return result;
        }

        public static IntPtr MarshalToPointer<T>(this T @struct) where T : struct {
            // Memory from AllocHGlobal is not tracked by the garbage collector, so releasing it
            // with Marshal.FreeHGlobal falls to whoever holds the returned pointer.
            IntPtr iPtr = Marshal.AllocHGlobal(Marshal.SizeOf(@struct));
            Marshal.StructureToPtr(@struct, iPtr, false);
            return iPtr;
        }

        public static T MarshalToStruct<T>(this IntPtr intPtr) where T : struct {
            // The pointer must address at least Marshal.SizeOf(T) bytes laid out as T, such as one
            // returned by MarshalToPointer.
            return (T) Marshal.PtrToStructure(intPtr, typeof (T));
        }


        public static double[] MarshalSingleDimension(this double[,] doubles, int dimensionIndex) {
            // The index selects a row of the first dimension, so valid values run from 0 to
            // GetLength(0) minus one.
            if (dimensionIndex < 0 || dimensionIndex >= doubles.GetLength(0)) {
                throw new ArgumentOutOfRangeException("dimensionIndex",
                                                      dimensionIndex,
                                                      "dimensionIndex must be between 0 and array.GetLength(0)");
            }

            // GetUpperBound(1) is the highest column index, which is the column count minus one,
            // not the count itself.
            int columnSize = doubles.GetUpperBound(1);
            GCHandle pinnedArray = GCHandle.Alloc(doubles, GCHandleType.Pinned);

            try {
                // The sum equals dimensionIndex times the column count, the flat index of the row
                // start; for double[3,4] the upper bound is 3 and row 2 gives 2+2*3 = 8, the
                // position of [2,0].
                int rawindex = dimensionIndex + dimensionIndex*columnSize;
                IntPtr pointer = Marshal.UnsafeAddrOfPinnedArrayElement(doubles, rawindex);

                // The length is the upper bound plus one, the full column count, so for
                // double[3,4] one row of 4 doubles is copied.
                var result = new double[columnSize + 1];
                Marshal.Copy(pointer, result, 0, result.Length);
                return result;
            } finally {
                pinnedArray.Free();
            }
        }

        private static void EnsureBufferFits(byte[] buffer, Array result, Type elementType) {
            // Multiplying in long keeps the capacity correct for large arrays; for example
            // double[1000] gives 8000 bytes.
            long capacity = (long) result.Length*Marshal.SizeOf(elementType);
            // Only a buffer larger than the array is rejected; equal or smaller buffers pass and
            // leave any unfilled tail as zeros.
            if (buffer.Length > capacity) {
                throw new ArgumentException("buffer is larger than the requested array", "buffer");
            }
        }
    }
}
