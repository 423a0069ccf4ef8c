namespace GalneRex.Classes
{
    using NAudio.Wave;

    /// <summary>
    /// Stream for looping playback
    /// </summary>
    public class LoopStream : WaveStream
    {
        private WaveStream sourceStream;

        /// <summary>
        /// Creates a new Loop stream
        /// </summary>
        /// <param name="sourceStream">The stream to read from. Note: the Read method of this stream should return 0 when it reaches the end
        /// or else we will not loop to the start again.</param>
        public LoopStream(WaveStream sourceStream)
        {
            this.sourceStream = sourceStream;
            this.EnableLooping = true;
        }

        /// <summary>
        /// Use this to turn looping on or off
        /// </summary>
        public bool EnableLooping { get; set; }

        /// <summary>
        /// Return source stream's wave format
        /// </summary>
        public override WaveFormat WaveFormat
        {
            get { return this.sourceStream.WaveFormat; }
        }

        /// <summary>
        /// LoopStream simply returns the source stream's length
        /// </summary>
        public override long Length
        {
            get { return this.sourceStream.Length; }
        }

        /// <summary>
        /// LoopStream simply passes on positioning to source stream
        /// </summary>
        public override long Position
        {
            get { return this.sourceStream.Position; }
            set { this.sourceStream.Position = value; }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int totalBytesRead = 0;

            // Read keeps going until the caller's buffer is full. The output only falls short of
            // count when the source cannot supply more data.
            while (totalBytesRead < count)
            {
                // The offset and the remaining count shift by the bytes already copied. This lets
                // one call span the end of the source and the restart from position 0.
                int bytesRead = this.sourceStream.Read(buffer, offset + totalBytesRead, count - totalBytesRead);
                if (bytesRead == 0)
                {
                    // If the source returns 0 while already at position 0, it has no data at all.
                    // Rewinding again would loop forever, so the read stops there instead.
                    if (this.sourceStream.Position == 0 || !this.EnableLooping)
                    {
                        // something wrong with the source stream
                        break;
                    }

                    // loop
                    this.sourceStream.Position = 0;
                }

                // Adding 0 after a rewind is harmless. The loop simply reads again from the start.
                totalBytesRead += bytesRead;
            }

            return totalBytesRead;
        }
    }
}
