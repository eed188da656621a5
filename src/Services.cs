/*
 * Holds small desktop helpers: loading embedded icons, turning autostart on and off in the current
 * user's registry, and playing a short tone sequence.
 */
using System;
using System.Drawing;
using System.IO;
using System.Media;
using Microsoft.Win32;

internal static class IconAssets
{
    public static Icon Load(int index)
    {
        using (Stream stream = typeof(IconAssets).Assembly.GetManifestResourceStream("icon" + index))
            return new Icon(stream);
    }
}

internal static class StartupSetting
{
    /// <summary>
    /// Reads only the AutoStart flag under appKey, so it stays false when the key or the value is
    /// missing.
    /// </summary>
    public static bool Enabled(string appKey)
    {
        using (RegistryKey app = Registry.CurrentUser.OpenSubKey(appKey))
            return app != null && Convert.ToInt32(app.GetValue("AutoStart", 0)) == 1;
    }

    /// <summary>
    /// Writes the Run command and the AutoStart flag together, which keeps Enabled in step with the
    /// Run entry.
    /// </summary>
    public static void Set(bool enabled, string exePath, string runKey, string appKey)
    {
        using (RegistryKey run = Registry.CurrentUser.CreateSubKey(runKey))
        {
            if (enabled)
                run.SetValue("LanTransfer", "\"" + exePath + "\" --startup");
            else
                run.DeleteValue("LanTransfer", false);
        }
        using (RegistryKey app = Registry.CurrentUser.CreateSubKey(appKey))
            app.SetValue("AutoStart", enabled ? 1 : 0, RegistryValueKind.DWord);
    }
}

internal static class FiveToneAudio
{
    // C, D, E, G, A: the five notes of the pentatonic scale
    static readonly double[] Tones = { 523.25, 587.33, 659.25, 783.99, 880.00 };
    const int Rate = 22050;

    public static void Play()
    {
        // 22050 * 16 / 100 = 3528 samples per note, about 0.16 s.
        int tone = Rate * 16 / 100;
        using (MemoryStream wave = new MemoryStream())
        using (BinaryWriter writer = new BinaryWriter(wave))
        {
            // Five notes at 3528 samples and 2 bytes per sample make 35280 bytes of PCM data.
            int data = Tones.Length * tone * 2;
            writer.Write(new[] { 'R', 'I', 'F', 'F' }); writer.Write(36 + data);
            writer.Write(new[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' }); writer.Write(16);
            // Format 1 is PCM, mono; byte rate is 22050 * 2 = 44100.
            writer.Write((short)1); writer.Write((short)1); writer.Write(Rate); writer.Write(Rate * 2);
            writer.Write((short)2); writer.Write((short)16);
            writer.Write(new[] { 'd', 'a', 't', 'a' }); writer.Write(data);
            foreach (double frequency in Tones)
                for (int i = 0; i < tone; i++)
                {
                    // Ramps the volume over the first and last 220.5 samples, about 10 ms, so
                    // notes start and stop without clicks.
                    double fade = Math.Min(1.0, Math.Min(i, tone - i) / (Rate * 0.01));
                    writer.Write((short)(Math.Sin(2 * Math.PI * frequency * i / Rate) * fade * 9000));
                }
            writer.Flush();
            // Rewinds so SoundPlayer reads the WAV from its header.
            wave.Position = 0;
            using (SoundPlayer player = new SoundPlayer(wave))
                player.PlaySync();
        }
    }
}
