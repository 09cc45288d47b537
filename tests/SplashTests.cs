/*
 * Tests Splash.CreateBitmapBits directly, finding this private static method by reflection. The
 * method reads an image from an IStream and hands back, through three out parameters, a global
 * memory block holding a DIB, the width and the height. The first test decodes a known PNG and
 * checks the DIB header field by field and then the pixel bytes row by row. The second test feeds
 * bytes that are no image and expects the decoding failure to reach the caller. ByteStream
 * supplies the input and supports forward reads only.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using com.sap.nw.nwbc.starter.implementation;
using Xunit;

namespace nwbc.Tests
{
    public class SplashTests
    {
        /// <summary>
        /// A PNG two pixels wide and three high whose rows are red, green and blue.
        /// </summary>
        const string RedGreenBluePng = "iVBORw0KGgoAAAANSUhEUgAAAAIAAAADCAIAAAA2iEnWAAAAEUlEQVR42mP4z8AARGACTgMAPtYF+yVtUFgAAAAASUVORK5CYII=";

        /// <summary>
        /// A stream over bytes, handed to WIC as the splash hands it the resource stream.
        /// </summary>
        class ByteStream : IStream
        {
            readonly byte[] _bytes;
            /// <summary>
            /// Advances by the count of each read and never passes the length of _bytes.
            /// </summary>
            int _position;

            internal ByteStream(byte[] bytes)
            {
                _bytes = bytes;
            }

            public void Read(byte[] pv, int cb, IntPtr pcbRead)
            {
                // The count is clamped to what remains. With 10 bytes, _position 8 and cb 4096, n
                // is 2; once the end is reached n is 0, which reports that no bytes were read.
                int n = Math.Min(cb, _bytes.Length - _position);
                Array.Copy(_bytes, _position, pv, 0, n);
                _position += n;
                // The caller may pass a null pointer when it does not want the count, so the count
                // is written only when a pointer is given.
                if (pcbRead != IntPtr.Zero)
                {
                    Marshal.WriteInt32(pcbRead, n);
                }
            }

            /// <summary>
            /// Any call to these members throws NotImplementedException, so this stream offers
            /// nothing beyond sequential reads from the start.
            /// </summary>
            public void Write(byte[] pv, int cb, IntPtr pcbWritten) { throw new NotImplementedException(); }
            public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition) { throw new NotImplementedException(); }
            public void SetSize(long libNewSize) { throw new NotImplementedException(); }
            public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) { throw new NotImplementedException(); }
            public void Commit(int grfCommitFlags) { throw new NotImplementedException(); }
            public void Revert() { throw new NotImplementedException(); }
            public void LockRegion(long libOffset, long cb, int dwLockType) { throw new NotImplementedException(); }
            public void UnlockRegion(long libOffset, long cb, int dwLockType) { throw new NotImplementedException(); }
            public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag) { throw new NotImplementedException(); }
            public void Clone(out IStream ppstm) { throw new NotImplementedException(); }
        }

        [Fact]
        public void CreateBitmapBits_BuildsABottomUpDibFromThePng()
        {
            var createBitmapBits = typeof(Splash).GetMethod("CreateBitmapBits", BindingFlags.NonPublic | BindingFlags.Static);
            // Invoke writes out parameters back into this array, so the three nulls are
            // placeholders that become the DIB handle, the width and the height.
            var args = new object[] { new ByteStream(Convert.FromBase64String(RedGreenBluePng)), null, null, null };
            createBitmapBits.Invoke(null, args);

            // The stand-in's global handle is the address of the block.
            var dib = (IntPtr)args[1];
            Assert.NotEqual(IntPtr.Zero, dib);
            Assert.Equal(2, args[2]);
            Assert.Equal(3, args[3]);
            // The 40-byte BITMAPINFOHEADER is read as ten ints. The fourth int packs two 16-bit
            // fields, biPlanes in the low half and biBitCount in the high half, so 1 | 32 << 16 is
            // 0x00200001.
            var header = new int[10];
            Marshal.Copy(dib, header, 0, 10);
            Assert.Equal(40, header[0]);                 // biSize
            Assert.Equal(2, header[1]);                  // biWidth
            Assert.Equal(3, header[2]);                  // biHeight: positive, bottom-up
            Assert.Equal(1 | 32 << 16, header[3]);       // biPlanes, biBitCount
            Assert.Equal(0, header[4]);                  // biCompression: BI_RGB
            Assert.Equal(8 * 3, header[5]);              // biSizeImage: a stride of 8 bytes

            // At 32 bits a pixel is 4 bytes, so a stride is 2 × 4 = 8 bytes, and 3 rows give 24
            // bytes that start right after the header.
            var pixels = new byte[8 * 3];
            Marshal.Copy(dib + 40, pixels, 0, pixels.Length);
            // Each pixel is stored as blue, green, red, alpha, so 0xff, 0, 0, 0xff is opaque blue.
            Assert.Equal(new byte[]
            {
                0xff, 0, 0, 0xff, 0xff, 0, 0, 0xff,      // blue, the bottom row, first
                0, 0xff, 0, 0xff, 0, 0xff, 0, 0xff,      // green
                0, 0, 0xff, 0xff, 0, 0, 0xff, 0xff       // red, the top row, last
            }, pixels);
        }

        [Fact]
        public void CreateBitmapBits_PassesOnAFailedDecoding()
        {
            var createBitmapBits = typeof(Splash).GetMethod("CreateBitmapBits", BindingFlags.NonPublic | BindingFlags.Static);
            // Three bytes match no image format, so no decoder can be created for them.
            var args = new object[] { new ByteStream(new byte[] { 1, 2, 3 }), null, null, null };
            // Invoke wraps any exception thrown inside the method in a TargetInvocationException,
            // and the original is found in InnerException.
            var failure = Assert.Throws<TargetInvocationException>(() => createBitmapBits.Invoke(null, args));
            Assert.Equal("CreateDecoderFromStream failed", failure.InnerException.Message);
        }
    }
}
