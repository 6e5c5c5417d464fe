using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace GARVARIA.UI.Services;

/// <summary>
/// Plays the terminal's short notification sounds (trade opened/closed, rejections, alerts). Each
/// sound type is a short generated tone written once as a WAV file under the temp folder and handed
/// to the platform's player (aplay/paplay on Linux, afplay on macOS, PowerShell's SoundPlayer on
/// Windows); where none is found the sound is skipped.
/// </summary>
public sealed class SoundService
{
    public static SoundService Instance { get; } = new();

    private readonly ConcurrentDictionary<SoundType, string> _files = new();

    private SoundService()
    {
    }

    private bool _isEnabled = ReadSavedEnabled();

    /// <summary>Turns all sounds on or off; kept across a restart in the Config folder (sound.txt).</summary>
    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            _isEnabled = value;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                File.WriteAllText(SettingsPath, value ? "on" : "off");
            }
            catch (Exception)
            {
            }
        }
    }

    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), GARVARIA.Domain.Branding.Brand.AppDataFolder, "Config", "sound.txt");

    private static bool ReadSavedEnabled()
    {
        try
        {
            return !File.Exists(SettingsPath) || File.ReadAllText(SettingsPath).Trim() != "off";
        }
        catch (Exception)
        {
            return true;
        }
    }

    /// <summary>The last sound asked for (played or not), with its time.</summary>
    public (SoundType Type, DateTime Utc)? LastRequested { get; private set; }

    public void PlaySound(SoundType type)
    {
        LastRequested = (type, DateTime.UtcNow);
        if (!IsEnabled)
            return;

        _ = Task.Run(() =>
        {
            try
            {
                var file = _files.GetOrAdd(type, WriteToneFile);
                StartPlayer(file);
            }
            catch
            {
                // A machine without a sound player stays silent.
            }
        });
    }

    private static void StartPlayer(string file)
    {
        (string exe, string args)[] candidates = OperatingSystem.IsWindows()
            ? new[] { ("powershell", $"-NoProfile -c (New-Object Media.SoundPlayer '{file}').PlaySync()") }
            : OperatingSystem.IsMacOS()
                ? new[] { ("afplay", $"\"{file}\"") }
                : new[] { ("paplay", $"\"{file}\""), ("aplay", $"-q \"{file}\"") };

        foreach (var (exe, args) in candidates)
        {
            try
            {
                using var p = Process.Start(new ProcessStartInfo(exe, args)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                });
                if (p == null) continue;
                p.WaitForExit(3000);
                if (p.ExitCode == 0) return;
            }
            catch
            {
                // try the next player
            }
        }
    }

    private static string WriteToneFile(SoundType type)
    {
        // Warnings and errors are low tones, confirmations high ones.
        double frequency = type switch
        {
            SoundType.Error or SoundType.TradeRejected or SoundType.LoginFailed or SoundType.MarketClosed => 330,
            SoundType.Warning or SoundType.InternetDisconnected => 440,
            SoundType.Alert or SoundType.Notification => 988,
            SoundType.PositionClose or SoundType.StopLoss or SoundType.TakeProfit => 660,
            _ => 880
        };
        const int sampleRate = 22050;
        int samples = sampleRate * 15 / 100;
        var path = Path.Combine(Path.GetTempPath(), $"garvaria-sound-{type}.wav");
        using var fs = File.Create(path);
        using var w = new BinaryWriter(fs);
        w.Write("RIFF"u8.ToArray());
        w.Write(36 + samples * 2);
        w.Write("WAVEfmt "u8.ToArray());
        w.Write(16);
        w.Write((short)1);
        w.Write((short)1);
        w.Write(sampleRate);
        w.Write(sampleRate * 2);
        w.Write((short)2);
        w.Write((short)16);
        w.Write("data"u8.ToArray());
        w.Write(samples * 2);
        for (int i = 0; i < samples; i++)
        {
            double fade = Math.Min(1.0, (samples - i) / (sampleRate * 0.02));
            w.Write((short)(Math.Sin(2 * Math.PI * frequency * i / sampleRate) * 8000 * fade));
        }
        return path;
    }
}
