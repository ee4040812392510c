/*
 * Plays announcement audio with NAudio: synthesized chimes built as float sample buffers and Thai
 * voice clips from embedded resources. Say chains an opening chime, an optional clip and a closing
 * chime on a pool thread; Preview plays one clip and Ping a two-note cue. Every entry point maps
 * 0–100 volume to a 0–1 level and stays silent at zero.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace SolriVan
{
    internal static class Announcer
    {
        /// <summary>เสียงประกาศเหตุการณ์เซิร์ฟ — ชิมด้วย WaveOut แปรตาม AnnounceVolume</summary>
        public static void Say(string thai, bool voice, int volume)
        {
            Task.Run(() =>
            {
                try
                {
                    // Volume 150 becomes level 1.0 and 35 becomes 0.35; zero or below plays
                    // nothing.
                    double level = Math.Clamp(volume, 0, 100) / 100d;
                    if (level <= 0) return;
                    Chime(level, true);
                    if (!voice) return;
                    // Chime returns before its 1.6 s buffer ends, so this pause lets most of it
                    // sound before the clip.
                    Thread.Sleep(1400);
                    var m = Regex.Match(thai, @"รีสตาร์ท\D*(\d+)");
                    // Only countdowns of exactly 10, 5 or 1 get their own clip: the test text
                    // captures 10 and plays restart10, while 15 or 100 play announce.
                    bool near = m.Success && m.Groups[1].Value is "10" or "5" or "1";
                    PlayClip(near ? "restart" + m.Groups[1].Value : "announce", level);
                    Thread.Sleep(300);
                    // PlayClip blocked until the clip stopped, so the falling closing chime at 80%
                    // level follows the voice.
                    Chime(level * 0.8, false);
                }
                catch { }
            });
        }

        /// <summary>คลิปเสียงภาษาไทยจากทรัพยากรที่ฝังในแอสเซมบลี</summary>
        private static void PlayClip(string name, double level)
        {
            // A name with no embedded resource plays nothing; otherwise the resource is copied
            // into a memory stream rewound to the start for the decoder.
            using var s = typeof(Announcer).Assembly.GetManifestResourceStream("voice." + name + ".m4a");
            if (s == null) return;
            var ms = new MemoryStream();
            s.CopyTo(ms);
            ms.Position = 0;
            using var reader = new StreamMediaFoundationReader(ms);
            var vol = new VolumeSampleProvider(reader.ToSampleProvider()) { Volume = (float)Math.Min(1d, level) };
            using var output = new WaveOutEvent();
            using var done = new ManualResetEventSlim();
            output.PlaybackStopped += (_, _) => done.Set();
            output.Init(vol);
            output.Play();
            // Blocks until playback stops or 30 seconds pass, after which the using declarations
            // dispose the device and decoder.
            done.Wait(TimeSpan.FromSeconds(30));
        }

        /// <summary>เสียงทดสอบ — ใช้ในหน้าตั้งค่า</summary>
        public static void Test(int volume) => Say("ทดสอบ · เซิร์ฟจะรีสตาร์ทในอีก 10 นาที", true, volume);

        /// <summary>เล่นคลิปเสียงเดียวในเครื่อง — ฟังตัวอย่าง / เสียงวาร์ป</summary>
        public static void Preview(string clip, int volume)
        {
            // Like Say, the blocking clip playback runs on a pool thread.
            Task.Run(() =>
            {
                try
                {
                    double level = Math.Clamp(volume, 0, 100) / 100d;
                    if (level <= 0) return;
                    PlayClip(clip, level);
                }
                catch { }
            });
        }

        /// <summary>เสียงสั้นบอกผล — ขึ้น = สำเร็จ, ลง = ไม่สำเร็จ</summary>
        public static void Ping(int volume, bool ok)
        {
            try
            {
                double level = Math.Clamp(volume, 0, 100) / 100d;
                if (level <= 0) return;
                // Two short notes: rising for a positive cue, falling and lower for a negative one.
                var notes = ok
                    ? new[] { (783.99, 0.0), (1046.5, 0.09) }
                    : new[] { (392.0, 0.0), (293.66, 0.12) };
                // 0.35 seconds of mono audio at 44100 Hz.
                int n = 44100 * 35 / 100;
                var pcm = new float[n];
                foreach (var (f, start) in notes)
                {
                    // The buffer holds 15435 samples; the second note starts at sample 3969 (0.09
                    // s) or 5292 (0.12 s), and each note runs to the buffer end, summing where
                    // they overlap.
                    for (int i = (int)(start * 44100), k = 0; i + k < n; k++)
                    {
                        double t = k / 44100.0;
                        // Same envelope shape as Chime, with a faster decay for a short cue.
                        double env = Math.Min(1, t / 0.01) * Math.Exp(-t * 12);
                        pcm[i + k] += (float)(env * Math.Sin(2 * Math.PI * f * t));
                    }
                }
                PlayPcm(pcm, (float)(0.07 * level)); // เท่าระฆังตอน 100%
            }
            catch { }
        }

        /// <summary>ระฆังสามโน้ต สังเคราะห์แล้วเล่นด้วย NAudio</summary>
        private static void Chime(double level, bool opening)
        {
            // Notes start 0.16 s apart in a 70560-sample (1.6 s) buffer and each rings to its end;
            // the second sine term adds the octave at quarter strength.
            var notes = opening
                ? new[] { (659.25, 0.0), (783.99, 0.16), (1046.5, 0.32) }
                : new[] { (1046.5, 0.0), (783.99, 0.16), (659.25, 0.32) };
            int n = 44100 * 16 / 10;
            var pcm = new float[n];
            foreach (var (f, start) in notes)
            {
                for (int i = (int)(start * 44100), k = 0; i + k < n; k++)
                {
                    double t = k / 44100.0;
                    double env = Math.Min(1, t / 0.02) * Math.Exp(-t * 4);
                    pcm[i + k] += (float)(env * (Math.Sin(2 * Math.PI * f * t) + 0.25 * Math.Sin(4 * Math.PI * f * t)));
                }
            }
            PlayPcm(pcm, (float)(0.07 * level)); // 0.07 ตอน 100%
        }

        /// <summary>Scales mono 44.1 kHz samples by peak and plays them without blocking.</summary>
        private static void PlayPcm(float[] pcm, float peak)
        {
            int n = pcm.Length;
            // Scales the caller's array in place and reinterprets the floats as 4-byte mono 44.1
            // kHz samples; device and stream are disposed from PlaybackStopped, so the method need
            // not wait.
            for (int k = 0; k < n; k++) pcm[k] *= peak;
            var bytes = new byte[n * 4];
            Buffer.BlockCopy(pcm, 0, bytes, 0, bytes.Length);
            var stream = new RawSourceWaveStream(new MemoryStream(bytes), WaveFormat.CreateIeeeFloatWaveFormat(44100, 1));
            var output = new WaveOutEvent();
            output.Init(stream);
            output.PlaybackStopped += (_, _) => { output.Dispose(); stream.Dispose(); };
            output.Play();
        }
    }
}
