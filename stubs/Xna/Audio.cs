// Stand-in for XNA's DynamicSoundEffectInstance (XNA is not rebuilt): it plays nothing. It takes the
// submitted 16-bit PCM buffers at the real sample rate on its own clock and, when the environment
// variable LORDENO_WAV names a file, writes what it takes there as a WAV file.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Microsoft.Xna.Framework.Audio
{
    public enum AudioChannels { Mono = 1, Stereo = 2 }

    public class DynamicSoundEffectInstance
    {
        readonly int rate, channels;
        readonly Queue<byte[]> queue = new Queue<byte[]>();
        Thread player;

        public DynamicSoundEffectInstance(int sampleRate, AudioChannels channels)
        {
            rate = sampleRate;
            this.channels = (int)channels;
        }

        /// <summary>Buffers submitted and not yet played to their end.</summary>
        public int PendingBufferCount
        {
            get { lock (queue) return queue.Count; }
        }

        public void SubmitBuffer(byte[] buffer)
        {
            lock (queue)
            {
                queue.Enqueue(buffer);
                Monitor.Pulse(queue);
            }
        }

        public void Play()
        {
            if (player != null) return;
            player = new Thread(PlayLoop) { IsBackground = true };
            player.Start();
        }

        void PlayLoop()
        {
            string path = Environment.GetEnvironmentVariable("LORDENO_WAV");
            BinaryWriter wav = string.IsNullOrEmpty(path) ? null : new BinaryWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read));
            int written = 0;
            Stopwatch clock = Stopwatch.StartNew();
            double end = 0;
            while (true)
            {
                byte[] buffer;
                lock (queue)
                {
                    while (queue.Count == 0) Monitor.Wait(queue);
                    buffer = queue.Peek();
                }
                // After a gap the clock starts again from now.
                end = Math.Max(end, clock.Elapsed.TotalSeconds) + buffer.Length / (2.0 * channels * rate);
                if (wav != null)
                {
                    written += buffer.Length;
                    WriteHeader(wav, written);
                    wav.Seek(0, SeekOrigin.End);
                    wav.Write(buffer);
                    wav.Flush();
                }
                int wait = (int)((end - clock.Elapsed.TotalSeconds) * 1000);
                if (wait > 0) Thread.Sleep(wait);
                lock (queue) queue.Dequeue();
            }
        }

        /// <summary>Rewritten with each buffer, so the file is whole whenever the program ends.</summary>
        void WriteHeader(BinaryWriter w, int dataLength)
        {
            w.Seek(0, SeekOrigin.Begin);
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            w.Write(36 + dataLength);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            w.Write((short)1);
            w.Write((short)channels);
            w.Write(rate);
            w.Write(rate * channels * 2);
            w.Write((short)(channels * 2));
            w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(dataLength);
        }
    }
}
