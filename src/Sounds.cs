/*
 * Plays a short synthesized tone sequence for an event kind without waiting for it to finish,
 * ignoring any error.
 */
using System;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace SolriVan
{
    internal static class Sounds
    {
        /// <summary>เสียงแจ้งเหตุ — โทนสังเคราะห์ตามชนิดเหตุการณ์</summary>
        public static void Play(string kind)
        {
            try
            {
                (double freq, int ms)[] notes = kind switch
                {
                    "pvp" => new[] { (880.0, 90), (660.0, 90), (440.0, 180) },
                    "ai" => new[] { (330.0, 120), (247.0, 220) },
                    "prime" => new[] { (1046.5, 70), (1318.5, 70), (1568.0, 240) },
                    _ => new[] { (784.0, 110), (988.0, 200) }
                };
                ISampleProvider? mix = null;
                foreach (var (freq, ms) in notes)
                {
                    var tone = new SignalGenerator(44100, 1)
                    {
                        Frequency = freq, Gain = 0.12, Type = SignalGeneratorType.Sin
                    }.Take(TimeSpan.FromMilliseconds(ms));
                    // FollowedBy chains the notes so they play one after another; gain is fixed at
                    // 0.12, unaffected by any volume setting.
                    mix = mix == null ? tone : mix.FollowedBy(tone);
                }
                var output = new WaveOutEvent();
                output.Init(mix!);
                output.PlaybackStopped += (_, _) => output.Dispose();
                output.Play();
            }
            catch { }
        }
    }
}
