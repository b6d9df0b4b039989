using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Xunit;

// One PlayEngine per machine and one port: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PlayEngine.Tests
{
    public sealed class PlayEngineTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh folder; Dispose
        /// deletes it recursively, including the "other" subfolder that one test creates.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("playengine").FullName;
        /// <summary>
        /// Kept in start order so that Dispose can end them in reverse.
        /// </summary>
        private readonly List<Started> started = new List<Started>();
        /// <summary>
        /// Kept apart so that WithoutAHostItEndsWithExitCodeOne can end it early. It is also in
        /// started and gets disposed a second time, which Started.Dispose tolerates because it
        /// kills only a process that is still running.
        /// </summary>
        private readonly Started host;

        public PlayEngineTests()
        {
            host = Start(Started.Host());
        }

        private Started Start(Started process)
        {
            started.Add(process);
            return process;
        }

        private Started StartPlayEngine(string argument)
        {
            // Returns only once the line with 発話待ちに登録： has been read, even for an empty argument.
            // It throws if 20 s pass with no new line.
            Started playEngine = Start(Started.PlayEngine(argument));
            playEngine.WaitFor("発話待ちに登録：");
            return playEngine;
        }

        private static void Play(string file)
        {
            // The status is ignored here. The Forbidden case calls Started.Call itself to read it.
            Started.Call("/api/play?file=" + Uri.EscapeDataString(file));
        }

        // Writes an instruction file as the plug-in does; settings replace the defaults.
        private string Instruction(string voice, string engine, string text, params (string Key, object Value)[] settings)
        {
            Dictionary<string, object> values = new Dictionary<string, object>
            {
                ["NoSettings"] = false, ["Speed"] = 1.0, ["Pitch"] = 1.0, ["Accent"] = 1.0, ["Volume"] = 1.0,
                ["Text"] = text, ["Engine1"] = voice, ["Engine2"] = engine,
                ["prePhoneme"] = 0.1, ["postPhoneme"] = 0.1, ["soundDevice"] = "",
            };
            // A given key overwrites its default, e.g. ("Speed", 1.2) replaces 1.0. New keys such
            // as VoiceParam or Quality are added, and System.Text.Json writes a nested dictionary
            // as a JSON object.
            foreach (var setting in settings) values[setting.Key] = setting.Value;
            // A GUID name keeps every file in the folder distinct.
            string path = Path.Combine(folder, Guid.NewGuid() + ".json");
            File.WriteAllText(path, JsonSerializer.Serialize(values));
            return path;
        }

        [Fact]
        public void SpeaksTheFileGivenAtStartWithItsValuesAndDeletesIt()
        {
            string file = Instruction("ずんだもん", "VOICEVOX", "おはよう",
                ("Volume", 0.8), ("Speed", 1.2), ("Pitch", 0.9), ("Accent", 1.1), ("prePhoneme", 0.2), ("postPhoneme", 0.3));
            Started playEngine = StartPlayEngine(file);
            // Accent 1.1 must arrive as PitchRange=1.1, and prePhoneme/postPhoneme as
            // PrePhoneme/PostPhoneme. Because the stub lists values from its dictionary, the
            // expected order also fixes the order of the setter calls.
            Assert.Equal("[Speech] VOICEVOX/ずんだもん 発話：おはよう [Volume=0.8, Speed=1.2, Pitch=0.9, PitchRange=1.1, PrePhoneme=0.2, PostPhoneme=0.3]",
                playEngine.WaitFor("発話：おはよう"));
            // By the time the spoken line has been read, the instruction file must already be
            // gone.
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void SwitchingBackToAVoiceReusesItsEngine()
        {
            Started playEngine = StartPlayEngine(Instruction("ずんだもん", "VOICEVOX", "一"));
            Play(Instruction("つくよみちゃん", "COEIROINK", "二"));
            Play(Instruction("ずんだもん", "VOICEVOX", "三"));
            Play("quit");
            playEngine.WaitFor("発話：三");
            // WaitFor reads lines in order, so the release line has to come after 発話：三.
            playEngine.WaitFor("エンジンの開放を実施");
            // A single connect line means the VOICEVOX controller from the first utterance was
            // reused for the third.
            Assert.Single(playEngine.Output, line => line.Contains("VOICEVOXに接続します"));
            // Output holds only the lines read so far. Both disposal lines, for VOICEVOX and
            // COEIROINK, must therefore appear before the line containing エンジンの開放を実施.
            Assert.Equal(2, playEngine.Output.Count(line => line.Contains("を解放しました")));
        }

        [Fact]
        public void CoeFontGetsItsPausesKeysAndFont()
        {
            Dictionary<string, object> voiceParam = new Dictionary<string, object>
            {
                // SK: "secret-key" as the plug-in encodes it (YukarinetteEnc)
                ["Kuten"] = 0.5, ["Toten"] = 0.2, ["SA"] = "access-key", ["SK"] = "056032058045053056108040032049", ["Voice"] = "font-id",
            };
            Started playEngine = StartPlayEngine(Instruction("アリアル", "CoeFont", "テスト", ("VoiceParam", voiceParam)));
            // SA, SK and Voice must reach AccessKey, AccessSecretKey and FontID, with SK decoded
            // by PlayEngine. EndsWith is used because the common values come first on the line.
            Assert.EndsWith("Kuten=0.5, Toten=0.2, AccessKey=access-key, AccessSecretKey=secret-key, FontID=font-id]",
                playEngine.WaitFor("発話：テスト"));
        }

        [Fact]
        public void CeVIOGetsItsOwnSettingsAndNoSettingsKeepsTheEngineValues()
        {
            Dictionary<string, object> voiceParam = new Dictionary<string, object> { ["Name"] = "すずきつづみ", ["元気"] = 80, ["怒り"] = 20 };
            Started playEngine = StartPlayEngine(Instruction("すずきつづみ", "CeVIO", "設定",
                ("Speed", 1.5), ("Pitch", 1.2), ("Quality", 0.7), ("VoiceParam", voiceParam)));
            string settings = "[Volume=1, Speed=1.5, Pitch=2.2, PitchRange=1, VoiceQuality=0.7, 元気=80, 怒り=20]";
            // CeVIO is asked for, but the stub lists すずきつづみ only under CeVIO_64, so the line shows
            // that engine. Pitch 1.2 arrives as 2.2, Quality as VoiceQuality, and the VoiceParam
            // entries except Name arrive as their own names. Volume and Accent keep their defaults
            // of 1.0, which the stub prints as 1.
            Assert.Equal("[Speech] CeVIO_64/すずきつづみ 発話：設定 " + settings, playEngine.WaitFor("発話：設定"));
            Play(Instruction("すずきつづみ", "CeVIO", "そのまま", ("NoSettings", true), ("Speed", 0.5)));
            // The stub keeps values between utterances, so an identical list shows that with
            // NoSettings the Speed of 0.5 was never applied.
            Assert.EndsWith(settings, playEngine.WaitFor("発話：そのまま"));
        }

        [Fact]
        public void AnEngineThatIsNotInstalledIsReportedAndItsFileDeleted()
        {
            string file = Instruction("いない声", "VOICEVOX", "無理");
            Started playEngine = StartPlayEngine(file);
            // GetInstance gives null for a voice it does not list. PlayEngine then reports this,
            // lists the installed voices, ends the utterance and still deletes the file.
            playEngine.WaitFor("VOICEVOXを初期化できません。");
            playEngine.WaitFor("・ずんだもん/VOICEVOX");
            playEngine.WaitFor("1発話処理を終了。");
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void ASecondStartOrAnyClientHandsItsFileToTheRunningOne()
        {
            Started playEngine = StartPlayEngine(Instruction("ずんだもん", "VOICEVOX", "最初"));
            Started second = Start(Started.PlayEngine(Instruction("ずんだもん", "VOICEVOX", "二度目の起動")));
            // The second start passes its file to the running process and exits with 0. ExitCode
            // waits at most 20 s.
            Assert.Equal(0, second.ExitCode());
            playEngine.WaitFor("発話：二度目の起動");
            // A file outside the folder of the start's file is refused, neither spoken nor deleted.
            string outside = Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "other")).FullName, "outside.json");
            // The file is written into the folder and then moved, so only its directory differs
            // from the accepted files.
            File.Move(Instruction("ずんだもん", "VOICEVOX", "外の文書"), outside);
            Assert.Equal(HttpStatusCode.Forbidden, Started.Call("/api/play?file=" + Uri.EscapeDataString(outside)).StatusCode);
            Play(Instruction("ずんだもん", "VOICEVOX", "チャネルから"));
            playEngine.WaitFor("発話：チャネルから");
            // WaitFor reads in order, so this check covers everything printed up to the spoken
            // チャネルから line.
            Assert.DoesNotContain(playEngine.Output, line => line.Contains("発話：外の文書"));
            Assert.True(File.Exists(outside));
        }

        [Fact]
        public void ClearDeletesTheQueuedFilesUnspoken()
        {
            // The text is 28 characters, which the stub times at 28 × 100 ms = 2.8 s. That leaves
            // time to queue two files and clear them before it finishes.
            Started playEngine = StartPlayEngine(Instruction("ずんだもん", "VOICEVOX", "これは長めの文章なので話し終えるまでに二秒以上かかります"));
            playEngine.WaitFor("発話：これは長め");
            string[] queued = { Instruction("ずんだもん", "VOICEVOX", "消える一"), Instruction("ずんだもん", "VOICEVOX", "消える二") };
            foreach (string file in queued) Play(file);
            Started.Call("/api/clear");
            Play("quit");
            playEngine.WaitFor("エンジンの開放を実施");
            Assert.DoesNotContain(playEngine.Output, line => line.Contains("消える"));
            // Cleared files must be deleted without being spoken.
            Assert.All(queued, file => Assert.False(File.Exists(file)));
        }

        [Fact]
        public void QuitFromASecondStartReleasesTheEnginesAndEnds()
        {
            Started playEngine = StartPlayEngine(Instruction("ずんだもん", "VOICEVOX", "終わり"));
            playEngine.WaitFor("発話：終わり");
            // It is not waited on: the running process must dispose VOICEVOX and exit with 0.
            Start(Started.PlayEngine("quit"));
            playEngine.WaitFor("[Speech] VOICEVOX/ずんだもん を解放しました");
            Assert.Equal(0, playEngine.ExitCode());
        }

        [Fact]
        public void AnyOtherPathAnswersInternalError()
        {
            StartPlayEngine("");
            HttpResponseMessage response = Started.Call("/index.html");
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            // A path that is neither /api/play nor /api/clear gets a 500 with this exact body.
            Assert.Equal("500 - Internal Error.", response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        }

        [Fact]
        public void WithoutAHostItEndsWithExitCodeOne()
        {
            // The host is killed before PlayEngine starts. PlayEngine still prints its registering
            // line and then exits with 1.
            host.Dispose();
            Assert.Equal(1, StartPlayEngine("").ExitCode());
        }

        public void Dispose()
        {
            // Newest first, so each PlayEngine ends before the host that was started in the
            // constructor.
            started.Reverse();
            foreach (Started process in started) process.Dispose();
            Directory.Delete(folder, true);
        }
    }
}
