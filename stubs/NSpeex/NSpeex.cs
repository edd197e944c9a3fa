// Stands in for NSpeex, which NuGet does not serve here: the members that src/Audio calls, with the
// codec itself handed to Debian's libspeex1 (libspeex.so.1) through DllImport.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace NSpeex
{
    public enum BandMode
    {
        /// <summary>
        /// NSpeex's BandMode also has Narrow and Wide; only UltraWide is defined in this stub, and
        /// its value goes straight to speex_lib_get_mode.
        /// </summary>
        UltraWide = 2,
    }

    static class Speex
    {
        const string Library = "libspeex.so.1";
        public const int SetEnhancement = 0, GetFrameSize = 3, SetQuality = 4;

        [DllImport(Library)] public static extern IntPtr speex_lib_get_mode(int mode);
        [DllImport(Library)] public static extern IntPtr speex_encoder_init(IntPtr mode);
        [DllImport(Library)] public static extern int speex_encoder_ctl(IntPtr state, int request, ref int value);
        [DllImport(Library)] public static extern int speex_encode_int(IntPtr state, ref short input, IntPtr bits);
        [DllImport(Library)] public static extern IntPtr speex_decoder_init(IntPtr mode);
        [DllImport(Library)] public static extern int speex_decoder_ctl(IntPtr state, int request, ref int value);
        [DllImport(Library)] public static extern int speex_decode_int(IntPtr state, IntPtr bits, ref short output);
        [DllImport(Library)] public static extern void speex_bits_init_buffer(IntPtr bits, IntPtr buffer, int size);
        [DllImport(Library)] public static extern void speex_bits_reset(IntPtr bits);
        [DllImport(Library)] public static extern void speex_bits_read_from(IntPtr bits, ref byte bytes, int length);
        [DllImport(Library)] public static extern void speex_bits_insert_terminator(IntPtr bits);
        [DllImport(Library)] public static extern int speex_bits_write(IntPtr bits, ref byte bytes, int maxLength);

        public static IntPtr NewBits()
        {
            // SpeexBits takes 48 bytes on 64-bit machines; its buffer holds the largest record, whose
            // length is a short.
            var bits = Marshal.AllocHGlobal(64);
            speex_bits_init_buffer(bits, Marshal.AllocHGlobal(short.MaxValue), short.MaxValue);
            return bits;
        }
    }

    public class SpeexEncoder
    {
        readonly IntPtr state, bits = Speex.NewBits();

        public SpeexEncoder(BandMode mode)
        {
            state = Speex.speex_encoder_init(Speex.speex_lib_get_mode((int)mode));
        }

        public int Quality
        {
            set { Speex.speex_encoder_ctl(state, Speex.SetQuality, ref value); }
        }

        public int FrameSize
        {
            get
            {
                int frameSize = 0;
                Speex.speex_encoder_ctl(state, Speex.GetFrameSize, ref frameSize);
                return frameSize;
            }
        }

        /// <summary>
        /// Encodes inCount samples, a whole number of frames, into one bit stream and returns its length in bytes.
        /// </summary>
        public int Encode(short[] inData, int inOffset, int inCount, byte[] outData, int outOffset, int outCount)
        {
            Speex.speex_bits_reset(bits);
            for (int i = inOffset, frameSize = FrameSize; i < inOffset + inCount; i += frameSize)
                Speex.speex_encode_int(state, ref inData[i], bits);
            Speex.speex_bits_insert_terminator(bits);
            return Speex.speex_bits_write(bits, ref outData[outOffset], outCount);
        }
    }

    public class SpeexDecoder
    {
        readonly IntPtr state, bits = Speex.NewBits();
        readonly short[] frame;

        public SpeexDecoder(BandMode mode, bool enhanced)
        {
            state = Speex.speex_decoder_init(Speex.speex_lib_get_mode((int)mode));
            int value = enhanced ? 1 : 0;
            Speex.speex_decoder_ctl(state, Speex.SetEnhancement, ref value);
            Speex.speex_decoder_ctl(state, Speex.GetFrameSize, ref value);
            frame = new short[value];
        }

        /// <summary>
        /// Decodes every frame of the bit stream into outData and returns how many samples it wrote.
        /// </summary>
        public int Decode(byte[] inData, int inOffset, int inCount, short[] outData, int outOffset, bool lostFrame)
        {
            Speex.speex_bits_read_from(bits, ref inData[inOffset], inCount);
            int decoded = 0, result;
            while ((result = Speex.speex_decode_int(state, lostFrame ? IntPtr.Zero : bits, ref frame[0])) == 0)
            {
                Array.Copy(frame, 0, outData, outOffset + decoded, frame.Length);
                decoded += frame.Length;
                if (lostFrame)
                    break;
            }
            if (result == -2)
                throw new InvalidDataException("The Speex stream is corrupt.");
            return decoded;
        }
    }
}
