// Stand-in for the Speech library (VOICEVOX, COEIROINK, CoeFont, SAPI5, CeVIO), whose engines these machines lack.
// It speaks nothing: it prints what it is told to say with every value set so far, takes the text's speaking
// time (0.1 s a character) and then raises Finished, as a real engine does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NAudio.Wave;

namespace Speech
{
    public interface ISpeechController : IDisposable
    {
        event EventHandler Finished;
        void Activate();
        void Play(string text);
        void SetVolume(float value);
        void SetSpeed(float value);
        void SetPitch(float value);
        void SetPitchRange(float value);
    }

    public class SpeechEngineInfo
    {
        public string LibraryName { get; }
        public string EngineName { get; }

        public SpeechEngineInfo(string libraryName, string engineName)
        {
            LibraryName = libraryName;
            EngineName = engineName;
        }
    }

    public abstract class SpeechController : ISpeechController
    {
        // このスタブに入っている声：コントローラーごとに一つ。64bit版CeVIOは "CeVIO_64" としてだけ載せる。
        private static readonly (string LibraryName, string EngineName, Func<SpeechController> Create)[] Installed =
        {
            ("ずんだもん", "VOICEVOX", () => new VOICEVOXController()),
            ("つくよみちゃん", "COEIROINK", () => new COEIROINKController()),
            ("アリアル", "CoeFont", () => new CoeFontController()),
            ("Microsoft Haruka Desktop", "SAPI5", () => new SAPI5Controller()),
            ("さとうささら", "CeVIO", () => new CeVIOController()),
            ("すずきつづみ", "CeVIO_64", () => new CeVIO64Controller()),
            ("小春六花", "CeVIOAI", () => new CeVIOAIController()),
        };

        private const int MillisecondsPerCharacter = 100;

        private string libraryName;
        private string engineName;
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public event EventHandler Finished;

        // rescan: スタブの一覧は変わらないので使わない
        public static IEnumerable<SpeechEngineInfo> GetAllSpeechEngine(bool rescan)
        {
            return Installed.Select(v => new SpeechEngineInfo(v.LibraryName, v.EngineName)).ToList();
        }

        public static ISpeechController GetInstance(string libraryName, string engineName)
        {
            foreach (var voice in Installed)
            {
                if (voice.LibraryName == libraryName && voice.EngineName == engineName)
                {
                    SpeechController controller = voice.Create();
                    controller.libraryName = libraryName;
                    controller.engineName = engineName;
                    System.Console.WriteLine($"[Speech] {engineName}に接続します：{libraryName}");
                    return controller;
                }
            }
            return null;
        }

        public void Activate()
        {
        }

        public void Play(string text)
        {
            int milliseconds = Speak(text);
            Task.Delay(milliseconds).ContinueWith(t => Finished?.Invoke(this, EventArgs.Empty));
        }

        public void SetVolume(float value) { Set("Volume", value); }
        public void SetSpeed(float value) { Set("Speed", value); }
        public void SetPitch(float value) { Set("Pitch", value); }
        public void SetPitchRange(float value) { Set("PitchRange", value); }

        protected void Set(string name, float value)
        {
            Set(name, value.ToString(CultureInfo.InvariantCulture));
        }

        protected void Set(string name, string value)
        {
            values[name] = value;
        }

        // 発話内容と設定値を表示し、発話にかかる時間（ミリ秒）を返す
        private int Speak(string text)
        {
            string settings = string.Join(", ", values.Select(p => p.Key + "=" + p.Value));
            System.Console.WriteLine($"[Speech] {engineName}/{libraryName} 発話：{text} [{settings}]");
            return text.Length * MillisecondsPerCharacter;
        }

        // 発話時間ぶんの無音をWAVファイルに書き、そのパスを返す
        protected string RecordSilence(string text)
        {
            int milliseconds = Speak(text);
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".wav");
            WaveFormat format = new WaveFormat(24000, 16, 1);
            using (WaveFileWriter writer = new WaveFileWriter(path, format))
            {
                byte[] silence = new byte[(long)format.AverageBytesPerSecond * milliseconds / 1000];
                writer.Write(silence, 0, silence.Length);
            }
            return path;
        }

        public void Dispose()
        {
            System.Console.WriteLine($"[Speech] {engineName}/{libraryName} を解放しました");
        }
    }

    public sealed class VOICEVOXController : SpeechController
    {
        public void SetPrePhoneme(float value) { Set("PrePhoneme", value); }
        public void SetPostPhoneme(float value) { Set("PostPhoneme", value); }
        public string Record(string text) { return RecordSilence(text); }
    }

    public sealed class COEIROINKController : SpeechController
    {
        public void SetPrePhoneme(float value) { Set("PrePhoneme", value); }
        public void SetPostPhoneme(float value) { Set("PostPhoneme", value); }
        public string Record(string text) { return RecordSilence(text); }
    }

    public sealed class CoeFontController : SpeechController
    {
        public void SetKuten(float value) { Set("Kuten", value); }
        public void SetToten(float value) { Set("Toten", value); }
        public void SetAccessKey(string value) { Set("AccessKey", value); }
        public void SetAccessSecretKey(string value) { Set("AccessSecretKey", value); }
        public void SetfontID(string value) { Set("FontID", value); }
        public string Record(string text) { return RecordSilence(text); }
    }

    public sealed class SAPI5Controller : SpeechController
    {
        public string Record(string text) { return RecordSilence(text); }
    }

    public sealed class CeVIOController : SpeechController
    {
        public void SetVoiceQuality(float value) { Set("VoiceQuality", value); }
        public void SetVoiceParam(string name, uint value) { Set(name, value.ToString()); }
    }

    public sealed class CeVIO64Controller : SpeechController
    {
        public void SetVoiceQuality(float value) { Set("VoiceQuality", value); }
        public void SetVoiceParam(string name, uint value) { Set(name, value.ToString()); }
    }

    public sealed class CeVIOAIController : SpeechController
    {
        public void SetVoiceQuality(float value) { Set("VoiceQuality", value); }
        public void SetVoiceParam(string name, uint value) { Set(name, value.ToString()); }
    }
}
