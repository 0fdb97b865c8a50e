/*
 * Plays a notification sound chosen by a mode string: a Windows system sound, a user WAV file,
 * silence, or one of five tone sequences synthesized in memory as 16-bit mono 44.1 kHz PCM WAV.
 * Play normalizes the mode and dispatches it, falling back to the Asterisk system sound for system
 * mode, unknown modes, or a custom file that does not exist. Generated and custom sounds play
 * synchronously inside a thread-pool task, so the caller returns at once, and a failure inside
 * that task also falls back to Asterisk. ValidateGeneratedSounds builds every synthesized wave,
 * checks its header, and checks that option modes are distinct.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Media;

namespace RalreDex.Agent;

internal static class NotificationSoundPlayer
{
    public const string SystemMode = "system";
    public const string AttentionMode = "attention";
    public const string GentleRiseMode = "gentle-rise";
    public const string BrightChimeMode = "bright-chime";
    public const string RadarPulseMode = "radar-pulse";
    public const string CalmWaveMode = "calm-wave";
    public const string UrgentAlarmMode = "urgent-alarm";
    public const string CustomMode = "custom";
    public const string NoneMode = "none";

    /// <summary>
    /// FindOptionIndex returns a position in this array, and system mode sits first so that index 0
    /// is the fallback.
    /// </summary>
    public static readonly SoundOption[] Options =
    [
        new(SystemMode, "Системный сигнал"),
        new(AttentionMode, "Важный сигнал Windows"),
        new(GentleRiseMode, "Мягкий подъём"),
        new(BrightChimeMode, "Светлый звон"),
        new(RadarPulseMode, "Радарный импульс"),
        new(CalmWaveMode, "Спокойная волна"),
        new(UrgentAlarmMode, "Настойчивый будильник"),
        new(CustomMode, "Свой WAV-файл"),
        new(NoneMode, "Без звука"),
    ];

    public static void Play(AppConfig config)
    {
        Play(config.NotificationSoundMode, config.NotificationSoundPath);
    }

    /// <summary>
    /// The outer empty catch swallows any exception, so playing a sound never throws to the caller.
    /// </summary>
    public static void Play(string mode, string? customPath)
    {
        try
        {
            var normalizedMode = NormalizeMode(mode);
            switch (normalizedMode)
            {
                case NoneMode:
                    return;
                case AttentionMode:
                    SystemSounds.Exclamation.Play();
                    return;
                case GentleRiseMode:
                case BrightChimeMode:
                case RadarPulseMode:
                case CalmWaveMode:
                case UrgentAlarmMode:
                    PlayGenerated(normalizedMode);
                    return;
                case CustomMode:
                    // File.Exists returns false for a null or empty path, so custom mode without a
                    // usable file reaches the break and the Asterisk fallback.
                    if (File.Exists(customPath))
                    {
                        Task.Run(() =>
                        {
                            try
                            {
                                using var player = new SoundPlayer(customPath);
                                player.Load();
                                player.PlaySync();
                            }
                            catch
                            {
                                SystemSounds.Asterisk.Play();
                            }
                        });
                        return;
                    }

                    break;
            }

            // Reached for system mode, which has no case of its own, and for a custom mode whose
            // file is missing.
            SystemSounds.Asterisk.Play();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Input is trimmed and lowercased, so " Calm-Wave " becomes calm-wave, while null, empty,
    /// "system" and any unknown text all become system.
    /// </summary>
    public static string NormalizeMode(string? mode)
    {
        return mode?.Trim().ToLowerInvariant() switch
        {
            AttentionMode => AttentionMode,
            GentleRiseMode => GentleRiseMode,
            BrightChimeMode => BrightChimeMode,
            RadarPulseMode => RadarPulseMode,
            CalmWaveMode => CalmWaveMode,
            UrgentAlarmMode => UrgentAlarmMode,
            CustomMode => CustomMode,
            NoneMode => NoneMode,
            _ => SystemMode
        };
    }

    /// <summary>
    /// NormalizeMode only returns modes present in Options, so the lookup finds a match, and the
    /// guard maps a miss to index 0 (system).
    /// </summary>
    public static int FindOptionIndex(string mode)
    {
        var normalized = NormalizeMode(mode);
        var index = Array.FindIndex(Options, option => option.Mode == normalized);
        return index < 0 ? 0 : index;
    }

    internal static bool ValidateGeneratedSounds()
    {
        foreach (var mode in new[]
        {
            GentleRiseMode,
            BrightChimeMode,
            RadarPulseMode,
            CalmWaveMode,
            UrgentAlarmMode,
        })
        {
            using var wave = CreateWave(mode);
            // 44 bytes is the header CreateWave writes: 12 for the RIFF chunk header, 24 for the
            // fmt chunk and 8 for the data chunk header.
            if (wave.Length < 44)
            {
                return false;
            }

            using var reader = new BinaryReader(wave, Encoding.UTF8, leaveOpen: true);
            if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF")
            {
                return false;
            }

            // Skips the RIFF size field between the two tags.
            reader.ReadInt32();
            if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE")
            {
                return false;
            }
        }

        // A duplicate mode would make FindOptionIndex only ever find the first of the pair.
        return Options.Select(option => option.Mode).Distinct(StringComparer.Ordinal).Count() == Options.Length;
    }

    private static void PlayGenerated(string mode)
    {
        Task.Run(() =>
        {
            try
            {
                using var wave = CreateWave(mode);
                using var player = new SoundPlayer(wave);
                player.Load();
                player.PlaySync();
            }
            catch
            {
                SystemSounds.Asterisk.Play();
            }
        });
    }

    /// <summary>
    /// Turns a mode into a list of tones, renders them to PCM samples, then prefixes a WAV header.
    /// An unknown mode gets a single 660 Hz tone.
    /// </summary>
    private static MemoryStream CreateWave(string mode)
    {
        var tones = mode switch
        {
            GentleRiseMode => new[]
            {
                new Tone(392, 523, 0.42, 0.38, 0.08, 0.04),
                new Tone(523, 659, 0.52, 0.46, 0.10, 0.05),
                new Tone(659, 784, 0.68, 0.52, 0.13, 0.16),
            },
            BrightChimeMode => new[]
            {
                new Tone(659, 659, 0.24, 0.50, 0.18, 0.06),
                new Tone(988, 988, 0.34, 0.46, 0.20, 0.08),
                new Tone(784, 784, 0.28, 0.44, 0.18, 0.06),
                new Tone(1175, 1175, 0.52, 0.48, 0.22, 0.14),
            },
            RadarPulseMode => new[]
            {
                new Tone(440, 920, 0.18, 0.48, 0.10, 0.13),
                new Tone(480, 1000, 0.18, 0.50, 0.10, 0.13),
                new Tone(520, 1080, 0.18, 0.52, 0.10, 0.13),
                new Tone(620, 1320, 0.30, 0.56, 0.12, 0.12),
            },
            CalmWaveMode => new[]
            {
                new Tone(330, 440, 0.52, 0.34, 0.06, 0.06),
                new Tone(440, 554, 0.56, 0.38, 0.07, 0.06),
                new Tone(554, 440, 0.70, 0.36, 0.06, 0.14),
            },
            UrgentAlarmMode => new[]
            {
                new Tone(880, 880, 0.22, 0.58, 0.16, 0.09),
                new Tone(740, 740, 0.22, 0.56, 0.16, 0.09),
                new Tone(880, 880, 0.22, 0.60, 0.16, 0.09),
                new Tone(740, 740, 0.22, 0.58, 0.16, 0.09),
                new Tone(988, 988, 0.30, 0.62, 0.18, 0.08),
            },
            _ => new[]
            {
                new Tone(660, 660, 0.35, 0.45, 0.10, 0.05),
            }
        };

        // Samples are buffered first because the header must state the data size before the data.
        using var pcm = new MemoryStream();
        using (var writer = new BinaryWriter(pcm, Encoding.UTF8, leaveOpen: true))
        {
            // Phase carries over between samples and tones, so a frequency glide or a new tone
            // continues the waveform without a jump.
            var phase = 0.0;

            foreach (var tone in tones)
            {
                // For example, 0.42 s gives 18522 samples. The minimum of 1 keeps a zero duration
                // from producing no samples.
                var sampleCount = Math.Max(1, (int)(tone.DurationSeconds * 44_100));
                for (var index = 0; index < sampleCount; index += 1)
                {
                    var progress = index / (double)sampleCount;
                    // Frequency eases from start to end. For the 392→523 Hz tone at progress 0.5,
                    // SmoothStep gives 0.5 and the frequency is 457.5 Hz.
                    var currentFrequency = tone.StartFrequency +
                        ((tone.EndFrequency - tone.StartFrequency) * SmoothStep(progress));
                    phase += 2 * Math.PI * currentFrequency / 44_100;

                    var envelope = Envelope(progress);
                    var fundamental = Math.Sin(phase);
                    // The harmonic weights 0.72 and 0.28 sum to 1, so dividing by 1 + strength
                    // keeps the value within ±1 before scaling.
                    var harmonic = tone.HarmonicStrength * ((0.72 * Math.Sin(phase * 2)) + (0.28 * Math.Sin(phase * 3)));
                    var value = (fundamental + harmonic) / (1 + tone.HarmonicStrength);
                    // With volume 0.5 and full envelope, the peak is about 16383. The clamp guards
                    // the short conversion.
                    var sample = (short)Math.Clamp(value * envelope * tone.Volume * short.MaxValue,
                        short.MinValue,
                        short.MaxValue);
                    writer.Write(sample);
                }

                var silenceCount = Math.Max(0, (int)(tone.SilenceAfterSeconds * 44_100));
                for (var index = 0; index < silenceCount; index += 1)
                {
                    writer.Write((short)0);
                }
            }
        }

        var result = new MemoryStream();
        using var wave = new BinaryWriter(result, Encoding.UTF8, leaveOpen: true);
        // checked throws if the PCM exceeds int range. Inside Play that exception lands in a catch
        // and ends in the Asterisk fallback.
        var dataSize = checked((int)pcm.Length);
        wave.Write(Encoding.ASCII.GetBytes("RIFF"));
        // RIFF size counts everything after this field: 4 for "WAVE", 24 for the fmt chunk and 8
        // for the data header.
        wave.Write(36 + dataSize);
        wave.Write(Encoding.ASCII.GetBytes("WAVE"));
        wave.Write(Encoding.ASCII.GetBytes("fmt "));
        // The fmt chunk declares size 16, PCM format 1, one channel, 44100 Hz, 88200 bytes per
        // second, 2-byte blocks and 16 bits per sample.
        wave.Write(16);
        wave.Write((short)1);
        wave.Write((short)1);
        wave.Write(44_100);
        wave.Write(44_100 * 2);
        wave.Write((short)2);
        wave.Write((short)16);
        wave.Write(Encoding.ASCII.GetBytes("data"));
        wave.Write(dataSize);
        pcm.Position = 0;
        pcm.CopyTo(result);

        // Rewound so SoundPlayer and the validator read from the RIFF tag.
        result.Position = 0;
        return result;
    }

    /// <summary>
    /// Computes 3x² − 2x³, which maps 0→0, 0.5→0.5 and 1→1 with zero slope at both ends.
    /// </summary>
    private static double SmoothStep(double value) => value * value * (3 - (2 * value));

    /// <summary>
    /// Rises as sin² over the first 10% of a tone and falls as a sine over the last 28%. For
    /// example, progress 0.05 gives 0.5, and progress 0.86 gives about 0.707.
    /// </summary>
    private static double Envelope(double progress)
    {
        const double attack = 0.10;
        const double release = 0.28;

        if (progress < attack)
        {
            var value = progress / attack;
            return Math.Sin(value * Math.PI / 2) * Math.Sin(value * Math.PI / 2);
        }

        if (progress > 1 - release)
        {
            var value = (1 - progress) / release;
            return Math.Sin(Math.Max(0, value) * Math.PI / 2);
        }

        return 1;
    }

    /// <summary>
    /// Pairs a mode string with the label shown for it.
    /// </summary>
    internal sealed record SoundOption(string Mode, string DisplayName);

    /// <summary>
    /// Frequencies are in Hz, and the duration and trailing silence are in seconds. Volume scales
    /// the full 16-bit range, and HarmonicStrength weights the 2nd and 3rd partials.
    /// </summary>
    private sealed record Tone(
        double StartFrequency,
        double EndFrequency,
        double DurationSeconds,
        double Volume,
        double HarmonicStrength,
        double SilenceAfterSeconds);
}
