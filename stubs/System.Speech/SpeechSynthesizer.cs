/*
 * Stand-in for the Windows speech engine (System.Speech.dll, version 4.0.0.0), which Mono does not
 * ship. It has only the members SpeechAlerts calls. It reports one installed zh-CN voice and
 * "speaks" by writing each sentence as one line to standard error. Built beside Printer.exe (and the
 * test assembly), where Mono loads it in place of the framework's assembly.
 */
using System.Collections.ObjectModel;
using System.Globalization;

namespace System.Speech.Synthesis
{
    /// <summary>语音合成器替身：朗读 = 往标准错误写一行。</summary>
    public sealed class SpeechSynthesizer : IDisposable
    {
        // 本机"装好"的唯一一个语音。
        private static readonly VoiceInfo ChineseVoice = new VoiceInfo("Stand-in Chinese (zh-CN)", new CultureInfo("zh-CN"));

        private bool _disposed;

        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
        {
            CheckDisposed();
            return new ReadOnlyCollection<InstalledVoice>(new[] { new InstalledVoice(ChineseVoice) });
        }

        /// <summary>按名字选语音；没有这个名字时和真的引擎一样抛 ArgumentException。</summary>
        public void SelectVoice(string name)
        {
            CheckDisposed();
            if (!string.Equals(name, ChineseVoice.Name, StringComparison.Ordinal))
                throw new ArgumentException("Cannot set voice. No matching voice is installed or the voice was disabled.", nameof(name));
        }

        /// <summary>同步朗读：整句写成标准错误上的一行（句中的换行换成空格）。</summary>
        public void Speak(string textToSpeak)
        {
            CheckDisposed();
            if (textToSpeak == null) throw new ArgumentNullException(nameof(textToSpeak));
            Console.Error.WriteLine(textToSpeak.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' '));
            Console.Error.Flush();
        }

        public void Dispose() { _disposed = true; }

        private void CheckDisposed()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(SpeechSynthesizer));
        }
    }

    public class InstalledVoice
    {
        internal InstalledVoice(VoiceInfo voice) { VoiceInfo = voice; }
        public VoiceInfo VoiceInfo { get; }
    }

    public class VoiceInfo
    {
        internal VoiceInfo(string name, CultureInfo culture) { Name = name; Culture = culture; }
        public string Name { get; }
        public CultureInfo Culture { get; }
    }
}

namespace System.Speech.AudioFormat
{
    // MainForm.Dispatch.cs has `using System.Speech.AudioFormat;`, so the namespace must exist.
    public enum AudioChannel { Mono = 1, Stereo = 2 }
}
