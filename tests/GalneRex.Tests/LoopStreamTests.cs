/*
 * Checks LoopStream.Read over a small 8-bit mono raw source whose bytes equal their index, so each
 * output byte shows which source position it came from.
 */
using System.IO;
using System.Linq;
using GalneRex.Classes;
using NAudio.Wave;
using Xunit;

namespace GalneRex.Tests
{
    public class LoopStreamTests
    {
        private static LoopStream Loop(int length, long position = 0) =>
            new LoopStream(new RawSourceWaveStream(new MemoryStream(Enumerable.Range(0, length).Select(i => (byte)i).ToArray()),
                new WaveFormat(8000, 8, 1))) { Position = position };

        [Fact]
        public void ReadAcrossTheEndStartsOverFromTheBeginning()
        {
            var buffer = new byte[8];

            // From position 6 of 10, four bytes reach the end; the stream then wraps to 0 and
            // fills the other four: 6,7,8,9,0,1,2,3.
            Assert.Equal(8, Loop(10, 6).Read(buffer, 0, 8));
            Assert.Equal(new byte[] { 6, 7, 8, 9, 0, 1, 2, 3 }, buffer);
        }

        [Fact]
        public void EmptySourceStopsTheRead()
        {
            // A zero-length source yields 0 bytes even though looping is on.
            Assert.Equal(0, Loop(0).Read(new byte[4], 0, 4));
        }

        [Fact]
        public void WithLoopingOffTheReadStopsAtTheEnd()
        {
            var loop = Loop(10, 6);
            loop.EnableLooping = false;
            var buffer = new byte[8];

            // Without wrapping, only the four remaining bytes are read and the rest of the buffer
            // stays zero.
            Assert.Equal(4, loop.Read(buffer, 0, 8));
            Assert.Equal(new byte[] { 6, 7, 8, 9, 0, 0, 0, 0 }, buffer);
        }
    }
}
