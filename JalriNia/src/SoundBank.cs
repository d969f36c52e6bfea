using System.IO;
using System.Text;

namespace JalriNia {
    /// <summary>
    /// The bundled recordings, one per Recording before Count, each embedded as
    /// "JalriNia.Sound.&lt;Recording&gt;.wav" in 16-bit mono PCM at 22050 Hz. They are read once,
    /// on first use.
    /// </summary>
    internal static class SoundBank {
        internal static readonly short[][] Samples = Load();
        static short[][] Load() {
            var clips = new short[(int)Recording.Count][];
            for (int i = 0; i < clips.Length; i++)
                using (Stream stream = typeof(SoundBank).Assembly.GetManifestResourceStream(
                        "JalriNia.Sound." + (Recording)i + ".wav"))
                using (var reader = new BinaryReader(stream)) clips[i] = Read(reader);
            return clips;
        }
        /// <summary>
        /// Walks the RIFF chunks after the 12-byte "RIFF size WAVE" header and returns the "data"
        /// chunk as samples. Chunks are padded to an even length.
        /// </summary>
        static short[] Read(BinaryReader reader) {
            reader.ReadBytes(12);
            while (true) {
                string id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                int size = reader.ReadInt32();
                if (id != "data") { reader.ReadBytes(size + (size & 1)); continue; }
                var samples = new short[size / 2];
                for (int i = 0; i < samples.Length; i++) samples[i] = reader.ReadInt16();
                return samples;
            }
        }
    }
}
