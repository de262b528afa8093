// Stand-in for the Unity engine: audio downloads; WAV is decoded, Ogg Vorbis and MP3 give a silent clip of the stream's real length and format.
using System;
using System.Text;

namespace UnityEngine.Networking
{
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly AudioType type;
        readonly string url;
        AudioClip clip;
        /// <summary>
        /// streamAudio is stored but never read, so the clip is always built whole after the
        /// download completes; in Unity, setting it lets the clip begin playing while data is still
        /// arriving.
        /// </summary>
        public bool streamAudio { get; set; }
        public DownloadHandlerAudioClip(string url, AudioType audioType) { this.url = url; type = audioType; }
        public AudioClip audioClip => clip ??= body == null ? null : Decode(body, type, System.IO.Path.GetFileNameWithoutExtension(new Uri(url).LocalPath));
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;

        static AudioClip Decode(byte[] b, AudioType t, string name)
        {
            if (b.Length > 12 && Encoding.ASCII.GetString(b, 0, 4) == "RIFF" && Encoding.ASCII.GetString(b, 8, 4) == "WAVE") return Wav(b, name);
            if (b.Length > 58 && Encoding.ASCII.GetString(b, 0, 4) == "OggS") return Ogg(b, name);
            if (t == AudioType.MPEG || t == AudioType.UNKNOWN) return Mp3(b, name);
            Debug.LogError("Error: Cannot create FMOD::Sound instance for clip \"" + name + "\"");
            return null;
        }
        static AudioClip Wav(byte[] b, string name)
        {
            int ch = 0, rate = 0, bits = 0, fmt = 0, pos = 12;
            while (pos + 8 <= b.Length)
            {
                var id = Encoding.ASCII.GetString(b, pos, 4); int len = BitConverter.ToInt32(b, pos + 4); int d = pos + 8;
                if (id == "fmt ") { fmt = BitConverter.ToInt16(b, d); ch = BitConverter.ToInt16(b, d + 2); rate = BitConverter.ToInt32(b, d + 4); bits = BitConverter.ToInt16(b, d + 14); }
                else if (id == "data" && ch > 0 && bits > 0)
                {
                    len = Math.Min(len, b.Length - d);
                    int bps = bits / 8, n = len / bps / ch;
                    if (n == 0) return null;
                    var s = new float[n * ch];
                    for (int i = 0; i < s.Length; i++)
                    {
                        int o = d + i * bps;
                        s[i] = fmt == 3 && bits == 32 ? BitConverter.ToSingle(b, o)
                            : bits == 8 ? (b[o] - 128) / 128f
                            : bits == 16 ? BitConverter.ToInt16(b, o) / 32768f
                            : bits == 24 ? ((b[o] | b[o + 1] << 8 | (sbyte)b[o + 2] << 16)) / 8388608f
                            : BitConverter.ToInt32(b, o) / 2147483648f;
                    }
                    var c = AudioClip.Create(name, n, ch, rate, false);
                    c.SetData(s, 0);
                    return c;
                }
                pos = d + len + (len & 1);
            }
            return null;
        }
        static AudioClip Ogg(byte[] b, string name)
        {
            // The identification header follows the first page's segment table; the last page holds the total sample count.
            int seg = b[26], h = 27 + seg;
            if (h + 16 > b.Length || b[h] != 1 || Encoding.ASCII.GetString(b, h + 1, 6) != "vorbis") return null;
            int ch = b[h + 11], rate = BitConverter.ToInt32(b, h + 12);
            long total = 0;
            for (int i = b.Length - 27; i >= 0; i--)
                if (b[i] == 'O' && b[i + 1] == 'g' && b[i + 2] == 'g' && b[i + 3] == 'S') { total = BitConverter.ToInt64(b, i + 6); break; }
            return total > 0 && ch > 0 && rate > 0 ? AudioClip.Create(name, (int)total, ch, rate, false) : null;
        }
        static readonly int[] mpegRates = { 44100, 48000, 32000 };
        static readonly int[] l3Kbps = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 }, l3Kbps2 = { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 };
        static AudioClip Mp3(byte[] b, string name)
        {
            int p = 0, frames = 0, rate = 0, ch = 0, spf = 1152;
            if (b.Length > 10 && b[0] == 'I' && b[1] == 'D' && b[2] == '3') p = 10 + (b[6] << 21 | b[7] << 14 | b[8] << 7 | b[9]);
            while (p + 4 <= b.Length)
            {
                if (b[p] != 0xFF || (b[p + 1] & 0xE0) != 0xE0) { p++; continue; }
                int ver = (b[p + 1] >> 3) & 3, layer = (b[p + 1] >> 1) & 3, bi = b[p + 2] >> 4, ri = (b[p + 2] >> 2) & 3, pad = (b[p + 2] >> 1) & 1;
                if (ver == 1 || layer != 1 || bi == 0 || bi == 15 || ri == 3) { p++; continue; }
                int r = mpegRates[ri] >> (ver == 3 ? 0 : ver == 2 ? 1 : 2);
                int kbps = ver == 3 ? l3Kbps[bi] : l3Kbps2[bi];
                spf = ver == 3 ? 1152 : 576;
                int size = spf / 8 * kbps * 1000 / r + pad;
                if (size < 4) { p++; continue; }
                rate = r; ch = (b[p + 3] >> 6) == 3 ? 1 : 2; frames++; p += size;
            }
            return frames > 0 ? AudioClip.Create(name, frames * spf, ch, rate, false) : null;
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
    }
}
