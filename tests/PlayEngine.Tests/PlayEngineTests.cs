using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Xunit;

// One PlayEngine per machine and one port: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PlayEngine.Tests
{
    public sealed class PlayEngineTests : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory("playengine").FullName;
        private readonly List<Started> started = new List<Started>();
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
            Started playEngine = Start(Started.PlayEngine(argument));
            playEngine.WaitFor("通信チャネル");
            return playEngine;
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
            foreach (var setting in settings) values[setting.Key] = setting.Value;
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
            Assert.Equal("[Speech] VOICEVOX/ずんだもん 発話：おはよう [Volume=0.8, Speed=1.2, Pitch=0.9, PitchRange=1.1, PrePhoneme=0.2, PostPhoneme=0.3]",
                playEngine.WaitFor("発話：おはよう"));
            Assert.False(File.Exists(file));
        }

        public void Dispose()
        {
            started.Reverse();
            foreach (Started process in started) process.Dispose();
            Directory.Delete(folder, true);
        }
    }
}
