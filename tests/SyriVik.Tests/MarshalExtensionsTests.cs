/*
 * Checks the byte and memory conversions of SyriVik.Interop. Decimal, double and float arrays of
 * one to three dimensions must survive a trip to bytes and back, and the buffer length is checked
 * against the requested element count. One row of a two-dimensional array is copied out, and a
 * sequential struct comes back intact from bytes, unmanaged memory and a stream.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using SyriVik.Interop;
using Xunit;

namespace SyriVik.Tests
{
    public class MarshalExtensionsTests
    {
        /// <summary>
        /// Sequential layout fixes the field order, so the struct's bytes have a defined shape for
        /// marshaling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Sample
        {
            public int Id;
            public double Value;
        }

        [Fact]
        public void ArraysRoundTripThroughBytes()
        {
            var d1 = new decimal[] { 1.5m, -2m, 3.25m };
            // The bytes carry no shape, so each read method is told the element count of every
            // dimension.
            Assert.Equal(d1, d1.MarshalToByteArray().ReadOneDimensiondecimalArray(3));
            var d2 = new decimal[,] { { 1m, 2m, 3m }, { 4m, 5m, 6m } };
            Assert.Equal(d2, d2.MarshalToByteArray().ReadTwoDimensiondecimalArray(2, 3));
            var d3 = new decimal[,,] { { { 1m, 2m }, { 3m, 4m } }, { { 5m, 6m }, { 7m, 8m } } };
            Assert.Equal(d3, d3.MarshalToByteArray().ReadThreeDimensiondecimalArray(2, 2, 2));

            // Filled arrays give every element a distinct value, so a misplaced element would fail
            // the comparison.
            var o1 = new double[4].InitializeArray();
            Assert.Equal(o1, o1.MarshalToByteArray().ReadOneDimensionDoubleArray(4));
            var o2 = new double[2, 3].InitializeArray();
            Assert.Equal(o2, o2.MarshalToByteArray().ReadTwoDimensionDoubleArray(2, 3));
            var o3 = ArrayInitializerExtenions.InitializeArray(new double[2, 3, 4]);
            Assert.Equal(o3, o3.MarshalToByteArray().ReadThreeDimensionDoubleArray(2, 3, 4));

            var f1 = new float[] { 0.5f, 1.5f };
            Assert.Equal(f1, f1.MarshalToByteArray().ReadOneDimensionfloatArray(2));
            var f2 = new float[,] { { 1f, 2f }, { 3f, 4f }, { 5f, 6f } };
            Assert.Equal(f2, f2.MarshalToByteArray().ReadTwoDimensionfloatArray(3, 2));
            var f3 = new float[,,] { { { 1f }, { 2f } }, { { 3f }, { 4f } } };
            Assert.Equal(f3, f3.MarshalToByteArray().ReadThreeDimensionfloatArray(2, 2, 1));
        }

        [Fact]
        public void ReadArray_ChecksBufferAgainstRequestedSize()
        {
            var bytes = new double[] { 1, 2, 3 }.MarshalToByteArray();
            // Three doubles cannot fit a request for two, so that read throws; a request for five
            // keeps the three values and leaves the rest zero.
            Assert.Throws<ArgumentException>(() => bytes.ReadOneDimensionDoubleArray(2));
            Assert.Equal(new double[] { 1, 2, 3, 0, 0 }, bytes.ReadOneDimensionDoubleArray(5));
        }

        [Fact]
        public void MarshalSingleDimension_CopiesOneRow()
        {
            var doubles = new double[3, 4].InitializeArray();
            // In a filled 3 by 4 array, row 2 starts at 2 * 4 = 8 and holds 8 to 11; rows 3 and -1
            // fall outside 0..2.
            Assert.Equal(new double[] { 8, 9, 10, 11 }, doubles.MarshalSingleDimension(2));
            Assert.Throws<ArgumentOutOfRangeException>(() => doubles.MarshalSingleDimension(3));
            Assert.Throws<ArgumentOutOfRangeException>(() => doubles.MarshalSingleDimension(-1));
        }

        [Fact]
        public void StructsRoundTripThroughBytesPointerAndStream()
        {
            var a = new Sample { Id = 7, Value = 2.5 };
            var b = new Sample { Id = -3, Value = 9.75 };
            Assert.Equal(a, a.MarshalToByteArray().MarshalToStruct<Sample>());

            // The struct is copied into unmanaged memory, which the test must release itself with
            // FreeHGlobal.
            IntPtr pointer = a.MarshalToPointer();
            try
            {
                Assert.Equal(a, pointer.MarshalToStruct<Sample>());
            }
            finally
            {
                Marshal.FreeHGlobal(pointer);
            }

            using (var stream = new MemoryStream())
            {
                stream.WriteStruct(a);
                stream.WriteStruct(b);
                stream.Seek(0, SeekOrigin.Begin);
                Assert.Equal(a, stream.ReadStruct<Sample>());
                Assert.Equal(b, stream.ReadStruct<Sample>());
                // Four bytes before the end are fewer than a Sample needs, so the read throws
                // rather than returning a partial struct.
                stream.Seek(-4, SeekOrigin.End);
                Assert.Throws<EndOfStreamException>(() => stream.ReadStruct<Sample>());
            }
        }
    }
}
