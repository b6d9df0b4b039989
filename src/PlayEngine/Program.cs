/*
 * Runs one background process that plays speech from JSON instruction files. The first instance
 * queues the file path given as its argument and opens a loopback HTTP endpoint on a port chosen
 * by process bitness. It then loops, taking paths from a blocking queue, reading each JSON
 * instruction, picking and configuring a cached speech controller, and playing the text either
 * through the controller or as a recorded WAV on a chosen DirectSound device. A later instance
 * only forwards its argument to that endpoint and exits. The HTTP handler and the loop share the
 * FileList queue and the voiceThread event, and a five-second timer ends the process once none of
 * three watched host processes is running.
 */
using HttpServer;
using Newtonsoft.Json;
using NAudio.Wave;
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Timers;
using Speech;
using System.Web;


namespace PlayEngine
{
    /// <summary>
    /// All state is static. The instance Dispose only stops the inner web server, so disposing a
    /// Program object does not stop the speech loop.
    /// </summary>
    class Program : IDisposable
    {
        #region # Message Tubing

        /// <summary>
        /// Exposes an event that receiveData raises with a file name. Deriving from
        /// MarshalByRefObject lets callers in another application domain reach it through a proxy
        /// rather than a copy.
        /// </summary>
        public class MessageBlock : MarshalByRefObject
        {
            public delegate void CallEventHandler(string e);
            public event CallEventHandler onReceive;
            public void receiveData(string fileName)
            {
                // Raising an event that has no subscribers would throw a NullReferenceException,
                // so with no handler attached receiveData does nothing.
                if (onReceive != null)
                {
                    onReceive(fileName);
                }
            }
        }

        #endregion


        #region # INNER WEB for Keepalive

        /// <summary>
        /// Holds the loopback listener. It stays null if InnerWebService_Start fails and is set
        /// back to null by InnerWebService_Stop.
        /// </summary>
        public static HttpServer.HttpListener WebServer_Inner = null;
        #endregion

        /// <summary>
        /// Created in Main and used only when this process forwards its argument to an instance
        /// that is already running.
        /// </summary>
        private static HttpClient netclient;





        #region # Main Proc. inner

        /// <summary>
        /// Queue of instruction file paths or the word "quit". Main adds the startup argument,
        /// OnRequest adds paths from /api/play, the loop takes them one by one, and /api/clear
        /// drains it. The collection is unbounded, so TryAdd with an infinite timeout returns
        /// without waiting.
        /// </summary>
        private static BlockingCollection<string> FileList = new BlockingCollection<string>();

        /// <summary>
        /// Set by a "quit" entry or by the watcher timer. The loop checks it only at the top of
        /// each pass, so an item already being played finishes first.
        /// </summary>
        private static bool stopThread = false;
        // 指示ファイルは起動時の指示ファイルと同じフォルダにあるものだけを受け付ける
        private static string InstructionFolder = null;
        /// <summary>
        /// Starts signalled. It is reset before each Play and set again by a controller's Finished
        /// event or by an error path, and the loop waits on it for at most 30 seconds.
        /// </summary>
        private static ManualResetEvent voiceWaitFlag = new ManualResetEvent(true);
        /// <summary>
        /// Starts unsignalled. OnRequest sets it after queuing a path or after clearing the queue,
        /// which releases the loop when it sleeps on an empty queue.
        /// </summary>
        private static ManualResetEvent voiceThread = new ManualResetEvent(false);

        // エントリ ポイント

        static void Main(string[] args)
        {
            System.Console.WriteLine(@"=========================================================");
            System.Console.WriteLine(@"VoicePlugin with Yukarinette  // Background Task Manager");
            System.Console.WriteLine(@"=========================================================");
            // The assembly version is printed together with the bitness, because the bitness also
            // selects the process name and port used below.
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            if (Environment.Is64BitProcess)
            {
                System.Console.WriteLine(string.Format("Version : {0} , 64 bit Mode", version));
            }
            else
            {
                System.Console.WriteLine(string.Format("Version : {0} , 32 bit Mode", version));
            }
            // Failures in these global network settings are ignored, so startup continues with the
            // defaults. The |= adds TLS 1.2 to whatever protocols were already enabled.
            try
            {
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                ServicePointManager.DefaultConnectionLimit = 50;
                ServicePointManager.MaxServicePoints = 50;
                AppContext.SetSwitch("System.Net.Http.UseSocketsHttpHandler", true);
                AppContext.SetSwitch("System.Net.Http.SocketsHttpHandler.Http2Support", true);
            }
            catch
            {

            }
            // Caches controllers under the key "Engine1/Engine2". Switching back to a pair reuses
            // its instance, so the Finished handler is attached only once per controller.
            Dictionary<String, ISpeechController> EngineConnect = new Dictionary<String, ISpeechController>();
            ISpeechController oSpeech = null;
            // Starts as the first argument or an empty string. The same variable is later reused
            // to hold the path currently taken from the queue.
            string getoneM = (args.Length > 0) ? args[0] : "";
            // Together with oSpeechVoice, this holds the engine pair of the current controller so
            // that a change can be detected for each item.
            string oSpeechEngine = "";
            string oSpeechVoice = "";

            // The 10-second timeout and the closed connection apply to the single forwarding
            // request. If the running instance does not answer in time, the request throws, the
            // error is printed, and this process still exits.
            netclient = new HttpClient();
            netclient.DefaultRequestHeaders.ExpectContinue = false;
            netclient.DefaultRequestHeaders.ConnectionClose = true;
            netclient.Timeout = new TimeSpan(0, 0, 10);

            // 複数起動排斥（＝負荷軽減・並列起動の制御）
            try
            {
                // もし他のPlayEngineがいればそちらに指示ファイルだけ投げて終了する
                if (System.Diagnostics.Process.GetProcessesByName(Environment.Is64BitProcess ? "PlayEngine64" : "PlayEngine").Length > 1)
                {
                    System.Console.WriteLine("既に起動しているPlayEngineを見つけました。連係に切り替えます");
                    try
                    {
                        System.Console.WriteLine("通信を準備します…");

                        using (HttpRequestMessage request = new HttpRequestMessage())
                        {
                            // Uses 35741 for 64-bit and 35740 for 32-bit, the same choice as
                            // InnerWebService_Start. The process-name check above is also
                            // bitness-specific, so forwarding reaches a running instance of the
                            // same bitness.
                            int PortNumber = (Environment.Is64BitProcess) ? 35741 : 35740;
                            // The path is escaped so that it survives as one query value. For
                            // example, C:\a b\x.json is sent as C%3A%5Ca%20b%5Cx.json and decoded
                            // again by ParseQueryString in OnRequest.
                            string uri = string.Format("http://127.0.0.1:{0}/api/play?file={1}", PortNumber, Uri.EscapeDataString(getoneM));
                            request.Method = HttpMethod.Get;
                            request.RequestUri = new Uri(uri);
                            // Blocks until the headers arrive. The body ("ok" or "forbidden") is
                            // then read to complete the exchange.
                            var response = netclient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
                            string line = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        }
                        System.Console.WriteLine("指示を転送完了。");
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine("[ERROR] 実行失敗：" + ex.Message);
                    }
                    // Returns whether forwarding succeeded or failed, so a second instance never
                    // starts its own loop or web server.
                    return;
                }
            }
            catch (Exception ex)
            {
                // If enumerating processes itself throws, control falls through and this process
                // starts as the main instance.
                System.Console.WriteLine("[ERROR] 実行失敗：" + ex.Message);
            }

            System.Console.WriteLine($"他に起動している物がないのでメイン起動します。");


            // Set only when the startup argument names an existing file. Otherwise it stays null,
            // and InInstructionFolder then rejects every forwarded path except "quit".
            if (System.IO.File.Exists(getoneM)) InstructionFolder = Path.GetDirectoryName(Path.GetFullPath(getoneM));

            // Keepalive webport start
            InnerWebService_Start();


            // Printing the engine list is wrapped separately so that a failure to enumerate
            // engines does not stop the main loop.
            try
            {
                // 自分で認識しているエンジンを表示
                System.Console.WriteLine($"現在認識しているエンジン==============");
                foreach (var item in SpeechController.GetAllSpeechEngine(false))
                {
                    System.Console.WriteLine("・" + item.LibraryName + "/" + item.EngineName);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("[ERROR] 実行失敗：" + ex.Message);
            }

            // The startup argument is queued even when it is empty. An empty or missing path fails
            // File.Exists in the loop and is passed over.
            try
            {
                // 起動された瞬間に指示があれば、それを発話する。
                FileList.TryAdd(getoneM, Timeout.Infinite);

                System.Console.WriteLine("発話待ちに登録：" + getoneM);

                // Fires every 5000 ms on a thread-pool thread, starting 5 seconds after Enabled is
                // set. Environment.Exit ends the process from the timer thread without returning
                // to the loop below.
                System.Timers.Timer aTimer = new System.Timers.Timer();
                aTimer.Elapsed += delegate (object sender, ElapsedEventArgs e)
                {
                    System.Diagnostics.Process[] ykrHelper = System.Diagnostics.Process.GetProcessesByName("Yukarinette");
                    System.Diagnostics.Process[] yncHelper = System.Diagnostics.Process.GetProcessesByName("YNC_Neo");
                    System.Diagnostics.Process[] twiHelper = System.Diagnostics.Process.GetProcessesByName("TwiChaDash");
                    // The process exits only when all three counts are zero. If any one of the
                    // three watched processes is still running, the tick does nothing.
                    if (ykrHelper.Length == 0 && yncHelper.Length == 0 && twiHelper.Length == 0)
                    {
                        System.Console.WriteLine("監視対象が終了しました。タスクも終了します");
                        stopThread = true;
                        InnerWebService_Stop();
                        Environment.Exit(1);
                    }
                };
                aTimer.Interval = 5000;
                aTimer.AutoReset = true;
                aTimer.Enabled = true;

                // 通常の起動＝第一引数がある状態で始まっていたら、それを発話する。
                string getone = (args.Length > 0) ? args[0] : "";
                // When an argument exists it is queued a second time, behind the earlier add. The
                // first pass deletes the file, so this second entry fails File.Exists and is
                // passed over.
                if (!string.IsNullOrEmpty(getone))
                {
                    FileList.TryAdd(getone, Timeout.Infinite);
                }

                // Each pass handles exactly one queue entry. The inner try keeps a failing
                // instruction from ending the loop, and its error is printed as Error2.
                while (!stopThread)
                { // 終了指示があるまで繰り返す。

                    try
                    {
                        // データが入るまで待機する。
                        if (FileList.Count == 0)
                        {
                            // Reset clears any leftover signal so that WaitOne really blocks until
                            // OnRequest sets the event. After /api/clear the loop wakes with the
                            // queue empty and then blocks inside TryTake until the next add.
                            voiceThread.Reset();
                            System.Console.WriteLine("発話スレッドはデータを待ちます。");
                            voiceThread.WaitOne();
                            System.Console.WriteLine("データが届きました。");
                            voiceThread.Set();
                        }

                        // データが入ったら発話する・・・
                        // スレッドに渡されてここまで来たのなら、それは発話が必要な指示である。

                        FileList.TryTake(out getoneM, Timeout.Infinite);

                        #region 終了

                        // The comparison is exact and case-sensitive. Breaking out here skips the
                        // rest of the pass and goes to disposing the cached engines.
                        if (getoneM == "quit")
                        {
                            // 終了なら
                            System.Console.WriteLine("終了コマンドを受信しました。");
                            stopThread = true;
                            break;
                        }

                        #endregion 終了



                        // Paths that no longer exist, such as an empty argument or a file already
                        // handled, skip straight to the end of the pass.
                        if (System.IO.File.Exists(getoneM))
                        {
                            System.Console.WriteLine("発話スレッドは発話指示を開始します。");
                            // ファイルを開く
                            Dictionary<string, object> listd = new Dictionary<string, object>();
                            // Newtonsoft.Json leaves JSON numbers as long or double, booleans as
                            // bool, and nested objects as JObject, so the casts below depend on
                            // the JSON types used in the file.
                            using (StreamReader file = new StreamReader(getoneM, Encoding.UTF8))
                            {
                                listd = JsonConvert.DeserializeObject<Dictionary<string, object>>(file.ReadToEnd());
                                file.Close();
                            }

                            System.Console.WriteLine("データ解釈を実施");
                            // oSp[0] receives Engine2 and oSp[1] receives Engine1. Both are passed
                            // to GetInstance in the order Engine1, Engine2.
                            string[] oSp = { "", "" };
                            float OnSp = 1.0F;
                            float OnPt = 1.0F;
                            float OnAt = 1.0F;
                            float OnVl = 1.0F;
                            float OnQl = 1.0F;

                            // NoSettings, Speed, Pitch, Accent, Volume, Text, Engine1 and Engine2
                            // are required. A missing key throws KeyNotFoundException, and the
                            // item ends in the Error2 handler.
                            bool BinNoSettings = (bool)listd["NoSettings"];
                            // TryParse writes 0 when parsing fails, replacing the 1.0 default. For
                            // example, "Speed":"fast" yields a speed of 0.
                            float.TryParse(listd["Speed"].ToString(), out OnSp);
                            float.TryParse(listd["Pitch"].ToString(), out OnPt);
                            float.TryParse(listd["Accent"].ToString(), out OnAt);
                            float.TryParse(listd["Volume"].ToString(), out OnVl);
                            // Quality is optional and keeps the value 1.0 when the key is absent.
                            if (listd.ContainsKey("Quality")) float.TryParse(listd["Quality"].ToString(), out OnQl);

                            string oText = (string)listd["Text"];
                            oSp[1] = (string)listd["Engine1"];
                            oSp[0] = (string)listd["Engine2"];

                            // A new controller is looked up when none is active or when either
                            // name differs from the pair used last time.
                            if (oSpeech == null || oSp[0] != oSpeechEngine || oSp[1] != oSpeechVoice)
                            {
                                System.Console.WriteLine($"エンジンの切り替えを行います {oSp[0]}/{oSp[1]}");
                                // The cache key is built as Engine1 + "/" + Engine2. For example,
                                // Engine1 "A" and Engine2 "B" give "A/B".
                                if (EngineConnect.ContainsKey(oSp[1] + "/" + oSp[0]))
                                {
                                    oSpeech = EngineConnect[oSp[1] + "/" + oSp[0]];
                                }
                                else
                                {
                                    // First asks for the engine name as given. If that returns
                                    // null, it asks again with "_64" appended, so a request for
                                    // "X" can be served by "X_64".
                                    oSpeech = SpeechController.GetInstance(oSp[1], oSp[0]);
                                    // 32,64判定を行う
                                    if (oSpeech == null)
                                    {
                                        oSpeech = SpeechController.GetInstance(oSp[1], oSp[0] + "_64");
                                    }
                                    // The Finished handler releases voiceWaitFlag, so the loop
                                    // stops waiting as soon as a controller reports the end of
                                    // speech instead of waiting the full 30 seconds.
                                    if (oSpeech != null)
                                    {
                                        // 発話の終了でVoiceWaitの状態をSetする。
                                        oSpeech.Finished += delegate (object s, EventArgs e) { 
                                            System.Console.WriteLine("発話の終了を検知。");
                                            voiceWaitFlag.Set(); 
                                        };
                                    }
                                    // A null result is stored as well. A later request for the
                                    // same pair takes the cached null without calling GetInstance
                                    // again.
                                    EngineConnect[oSp[1] + "/" + oSp[0]] = oSpeech;
                                }
                                // The names are updated even when no controller was found, so a
                                // repeated request for the same pair enters the switch block only
                                // because oSpeech is null.
                                oSpeechEngine = oSp[0];
                                oSpeechVoice = oSp[1];
                            }

                            if (oSpeech != null)
                            {
                                try
                                {
                                    System.Console.WriteLine($"{oSp[0]}を起動する処置をします。");

                                    // If Activate throws, oSpeech is set to null for this item
                                    // only. The EngineConnect entry stays, so the next item sees
                                    // oSpeech == null, re-enters the switch block and takes the
                                    // cached controller again.
                                    if (oSpeech != null) oSpeech.Activate();
                                }
                                catch (Exception e)
                                {
                                    System.Console.WriteLine("Error5:" + e.Message + e.StackTrace);
                                    oSpeech = null;
                                }
                                // Settings are applied only when NoSettings is false. Each setter
                                // has its own try, so a setter that throws does not stop the
                                // others.
                                if (BinNoSettings == false)
                                {

                                    try { if (oSpeech != null) oSpeech.SetVolume(OnVl); } catch { }
                                    try { if (oSpeech != null) oSpeech.SetSpeed(OnSp); } catch { }
                                    try { if (oSpeech != null) oSpeech.SetPitch(OnPt); } catch { }
                                    try { if (oSpeech != null) oSpeech.SetPitchRange(OnAt); } catch { }

                                    try
                                    {
                                        // 詳細設定
                                        if (oSpeech?.GetType() == typeof(VOICEVOXController))
                                        {
                                            float p0 = 0.1f;
                                            float p1 = 0.4f;
                                            float.TryParse(listd["prePhoneme"].ToString(), out p0);
                                            float.TryParse(listd["postPhoneme"].ToString(), out p1);
                                            (oSpeech as VOICEVOXController)?.SetPrePhoneme(p0);
                                            (oSpeech as VOICEVOXController)?.SetPostPhoneme(p1);
                                        }

                                        if (oSpeech?.GetType() == typeof(COEIROINKController))
                                        {
                                            float p0 = 0.1f;
                                            float p1 = 0.4f;

                                            float.TryParse(listd["prePhoneme"].ToString(), out p0);
                                            float.TryParse(listd["postPhoneme"].ToString(), out p1);
                                            (oSpeech as COEIROINKController)?.SetPrePhoneme(p0);
                                            (oSpeech as COEIROINKController)?.SetPostPhoneme(p1);
                                        }
                                    }
                                    catch { }

                                    // For the three CeVIO controller types, pitch is set again as
                                    // the parsed value plus one, replacing the earlier SetPitch
                                    // call. For example, 1.0 becomes 2.0. GetType() == typeof(...)
                                    // matches the exact type only, so subclasses are not handled
                                    // here. SetVoiceQuality is not inside a try, so its exceptions
                                    // reach the Error2 handler.
                                    if (oSpeech.GetType() == typeof(CeVIOAIController))
                                    {
                                        try { if (oSpeech != null) oSpeech.SetPitch((OnPt + 1F)); } catch { }
                                        // CeVIOの独自パラメータ
                                        (oSpeech as CeVIOAIController).SetVoiceQuality(OnQl);

                                    }
                                    if (oSpeech.GetType() == typeof(CeVIOController))
                                    {
                                        try { if (oSpeech != null) oSpeech.SetPitch((OnPt + 1F)); } catch { }
                                        // CeVIOの独自パラメータ
                                        (oSpeech as CeVIOController).SetVoiceQuality(OnQl);

                                    }
                                    if (oSpeech.GetType() == typeof(CeVIO64Controller))
                                    {
                                        try { if (oSpeech != null) oSpeech.SetPitch((OnPt + 1F)); } catch { }
                                        // CeVIOの独自パラメータ
                                        (oSpeech as CeVIO64Controller).SetVoiceQuality(OnQl);

                                    }

                                    // VoiceParam is a nested JSON object. ToString yields its JSON
                                    // text, which is parsed again into a dictionary.
                                    if (listd.ContainsKey("VoiceParam"))
                                    {
                                        Dictionary<string, object> VoiceParam = JsonConvert.DeserializeObject<Dictionary<string, object>>(listd["VoiceParam"].ToString());

                                        if (oSpeech.GetType() == typeof(CeVIOAIController))
                                        {
                                            // Every key except "Name" is sent as an unsigned
                                            // value. A non-numeric or negative value parses as 0,
                                            // and one failing key does not stop the others.
                                            foreach (KeyValuePair<string, object> pair in VoiceParam)
                                            {
                                                UInt32 sp = 0;
                                                uint.TryParse(pair.Value.ToString(), out sp);
                                                try { if (pair.Key != "Name") (oSpeech as CeVIOAIController).SetVoiceParam(pair.Key, sp); } catch { }
                                            }
                                        }
                                        if (oSpeech.GetType() == typeof(CeVIOController))
                                        {
                                            foreach (KeyValuePair<string, object> pair in VoiceParam)
                                            {
                                                UInt32 sp = 0;
                                                uint.TryParse(pair.Value.ToString(), out sp);
                                                try { if (pair.Key != "Name") (oSpeech as CeVIOController).SetVoiceParam(pair.Key, sp); } catch { }
                                            }
                                        }
                                        if (oSpeech.GetType() == typeof(CeVIO64Controller))
                                        {
                                            foreach (KeyValuePair<string, object> pair in VoiceParam)
                                            {
                                                UInt32 sp = 0;
                                                uint.TryParse(pair.Value.ToString(), out sp);
                                                try { if (pair.Key != "Name") (oSpeech as CeVIO64Controller).SetVoiceParam(pair.Key, sp); } catch { }
                                            }
                                        }
                                        // Kuten and Toten are cast through double, so they must be
                                        // written with a fractional part. A whole number such as 1
                                        // deserializes as a long, the cast throws, and the item
                                        // ends in the Error2 handler. The SK value is decoded with
                                        // YukarinetteDist before use.
                                        if (oSpeech.GetType() == typeof(CoeFontController))
                                        {
                                            System.Console.WriteLine("CoeFont独自設定開始：");

                                            (oSpeech as CoeFontController).SetKuten((float)((double)VoiceParam["Kuten"]));
                                            (oSpeech as CoeFontController).SetToten((float)((double)VoiceParam["Toten"]));
                                            (oSpeech as CoeFontController).SetAccessKey((string)VoiceParam["SA"]);
                                            (oSpeech as CoeFontController).SetAccessSecretKey(YukarinetteDist((string)VoiceParam["SK"], "KEY_PLACEHOLDER"));
                                            (oSpeech as CoeFontController).SetfontID((string)VoiceParam["Voice"]);
                                        }
                                    }
                                    else
                                    if (listd.ContainsKey("VoiceParam"))
                                    {
                                        Dictionary<string, object> VoiceParam = JsonConvert.DeserializeObject<Dictionary<string, object>>(listd["VoiceParam"].ToString());
                                        if (oSpeech.GetType() == typeof(CoeFontController))
                                        {
                                            System.Console.WriteLine("CoeFont独自設定開始：");

                                            (oSpeech as CoeFontController).SetAccessKey((string)VoiceParam["SA"]);
                                            (oSpeech as CoeFontController).SetAccessSecretKey(YukarinetteDist((string)VoiceParam["SK"], "KEY_PLACEHOLDER"));
                                            (oSpeech as CoeFontController).SetfontID((string)VoiceParam["Voice"]);
                                        }
                                    }
                                }
                                // The instruction file is deleted once its settings have been read
                                // and before playback starts. The second delete after playback
                                // covers the case where no controller was found and this block was
                                // skipped.
                                try
                                {
                                    // もし発話が終わっていたら指示ファイルを削除する。
                                    if (System.IO.File.Exists(getoneM))
                                    {
                                        System.Console.WriteLine("指示ファイルの削除を実施：" + getoneM);
                                        System.IO.File.Delete(getoneM);
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                }

                                // 音声合成系の処理
                                if (oSpeech?.GetType() != typeof(VOICEVOXController)
                                    && oSpeech?.GetType() != typeof(COEIROINKController)
                                    && oSpeech?.GetType() != typeof(CoeFontController)
                                    && oSpeech?.GetType() != typeof(SAPI5Controller))
                                {
                                    // Controllers outside the four recording types speak through
                                    // their own Play on the default device, and the loop waits for
                                    // Finished for up to 30000 ms. If Finished never fires, the
                                    // next item starts after 30 seconds.
                                    try
                                    {
                                        //マルチデバイス化による制限によって、Windowsのデバイスで直接喋ることにする
                                        System.Console.WriteLine("Windowsの規定のデバイスで再生します：");
                                        System.Console.WriteLine("再生を指示します　発話＝" + oText);
                                        // Resetting before Play keeps a signal left from an
                                        // earlier item from releasing the wait immediately.
                                        voiceWaitFlag.Reset();
                                        if (oSpeech != null) oSpeech.Play(oText);
                                        voiceWaitFlag.WaitOne(30000);
                                    }
                                    catch (System.Exception e)
                                    {
                                        System.Console.WriteLine("Error4:" + e.Message + e.StackTrace);
                                        // Setting the flag on error leaves it signalled, so the
                                        // next Reset/WaitOne pair starts from a known state.
                                        voiceWaitFlag.Set();
                                    }
                                }
                                else
                                {
                                    // 音声合成系はバッファに落としてから再生する（マルチデバイス制限・エコー除去）
                                    Guid devID = Guid.Empty;
                                    // soundDevice is required for these four controller types. A
                                    // missing key, a null value or any other exception leaves
                                    // devID empty, which selects the default-device path.
                                    try
                                    {
                                        string soundDevice = (string)listd["soundDevice"];
                                        System.Console.WriteLine("指定されたデバイス＞" + soundDevice);
                                        if (soundDevice.Trim().Length > 0)
                                        {
                                            foreach (var device in DirectSoundOut.Devices)
                                            {
                                                // A device matches when the soundDevice text
                                                // contains its Description or its GUID string, so
                                                // extra text around either still matches. The first
                                                // matching device in enumeration order wins.
                                                if (!((soundDevice.IndexOf(device.Description) >= 0) || (soundDevice.IndexOf(device.Guid.ToString()) >= 0)))
                                                {
                                                    continue;
                                                }
                                                else
                                                {
                                                    System.Console.WriteLine("デバイスを特定しました＞" + device.Guid.ToString() + "(=" + device.Description + ")");
                                                    devID = device.Guid;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    catch
                                    {
                                        devID = Guid.Empty;
                                    }
                                    // If no device was chosen, these controller types also play
                                    // through Play on the default device, with the same 30-second
                                    // wait.
                                    if (devID == Guid.Empty)
                                    {
                                        //マルチデバイス化による制限によって、Windowsのデバイスで直接喋ることにする
                                        System.Console.WriteLine("Windowsの規定のデバイスで再生します：");
                                        System.Console.WriteLine("再生を指示します　発話＝" + oText);
                                        voiceWaitFlag.Reset();
                                        if (oSpeech != null) oSpeech.Play(oText);
                                        voiceWaitFlag.WaitOne(30000);
                                    }
                                    else
                                    {
                                        try
                                        {
                                            // Record is expected to return the path of a WAV file.
                                            // A null or empty result means no audio was produced,
                                            // and nothing is played.
                                            string o = "";
                                            if (oSpeech?.GetType() == typeof(VOICEVOXController))
                                            {
                                                o = (oSpeech as VOICEVOXController)?.Record(oText);

                                            }
                                            else
                                            if (oSpeech?.GetType() == typeof(COEIROINKController))
                                            {
                                                o = (oSpeech as COEIROINKController)?.Record(oText);
                                            }
                                            else
                                            if (oSpeech?.GetType() == typeof(CoeFontController))
                                            {
                                                o = (oSpeech as CoeFontController)?.Record(oText);
                                            }
                                            else
                                            if (oSpeech?.GetType() == typeof(SAPI5Controller))
                                            {
                                                o = (oSpeech as SAPI5Controller)?.Record(oText);
                                            }
                                            // ひとまず、ぜんぶ音声ファイルとして保存してから再生する
                                            voiceWaitFlag.Reset();
                                            if (!string.IsNullOrEmpty(o))
                                            {
                                                // WaveChannel32 accepts only 16-bit PCM or IEEE
                                                // float input. Non-PCM data is therefore converted
                                                // to PCM first and then to 16 bits at the same rate
                                                // and channel count. For example, 24-bit 48 kHz
                                                // stereo becomes 16-bit 48 kHz stereo.
                                                WaveStream reader = new WaveFileReader(o);
                                                if (reader.WaveFormat.Encoding != WaveFormatEncoding.Pcm)
                                                {
                                                    reader = WaveFormatConversionStream.CreatePcmStream(reader);
                                                    reader = new BlockAlignReductionStream(reader);
                                                }

                                                if (reader.WaveFormat.BitsPerSample != 16)
                                                {
                                                    reader = new WaveFormatConversionStream(new WaveFormat(reader.WaveFormat.SampleRate, 16, reader.WaveFormat.Channels), reader);
                                                }

                                                // WaveChannel32 produces 32-bit float samples. The
                                                // block-align stream is wrapped in another
                                                // WaveChannel32, which accepts that float input,
                                                // before DirectSoundOut is initialised on the chosen
                                                // device.
                                                var waveStream = new WaveChannel32(reader);
                                                BlockAlignReductionStream conv = new BlockAlignReductionStream(waveStream);
                                                using (DirectSoundOut output = new DirectSoundOut(devID))
                                                {
                                                    output.Init(new WaveChannel32(conv));
                                                    output.Play();

                                                    // DirectSoundOut plays asynchronously, so the loop
                                                    // sleeps for the clip length plus 100 ms before
                                                    // disposing the output. A 2.5-second clip holds the
                                                    // loop for 2600 ms.
                                                    Thread.Sleep(((int)waveStream.TotalTime.TotalMilliseconds + 100));

                                                    output.Dispose();
                                                }
                                            }
                                            else
                                            {
                                                // The controller returned no file, so nothing is
                                                // played and the pass ends.
                                                System.Console.WriteLine(oSp[0] + "に音声生成指示をしたが生成されなかった。");
                                            }
                                        }
                                        catch (System.Exception e)
                                        {
                                            System.Console.WriteLine("Error4:" + e.Message + e.StackTrace);
                                            voiceWaitFlag.Set();
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Printing the recognised engines shows which Engine1/Engine2
                                // names GetInstance would accept.
                                System.Console.WriteLine(oSp[0] + "を初期化できません。");

                                // 自分で認識しているエンジンを表示
                                System.Console.WriteLine($"現在認識しているエンジン==============");
                                foreach (var item in SpeechController.GetAllSpeechEngine(false))
                                {
                                    System.Console.WriteLine("・" + item.LibraryName + "/" + item.EngineName);
                                }
                            }
                            // This delete runs on every path through the item, including when no
                            // controller was found. When the earlier delete already succeeded,
                            // File.Exists is false and nothing happens.
                            try
                            {
                                // もし発話が終わっていたら指示ファイルを削除する。
                                if (System.IO.File.Exists(getoneM))
                                {
                                    System.Console.WriteLine("指示ファイルの削除を実施：" + getoneM);
                                    System.IO.File.Delete(getoneM);
                                }
                            }
                            catch (System.Exception ex)
                            {
                            }
                        }
                        // Clearing the variable keeps the finished path out of the next pass. That
                        // pass takes a fresh value from the queue.
                        getoneM = "";
                        System.Console.WriteLine("1発話処理を終了。");
                    }
                    catch (System.Exception e)
                    {
                        // Any exception in one item, such as a missing JSON key or a failed cast,
                        // is printed here, and the loop goes on to the next entry.
                        System.Console.WriteLine("Error2:" + e.Message + e.StackTrace);
                    }
                    System.Console.WriteLine("ループ継続判断：" + ((stopThread) ? "NO" : "YES"));
                }

                // 後始末
                foreach (KeyValuePair<string, ISpeechController> pair in EngineConnect)
                {
                    // Each cached controller is disposed separately. A cached null throws on
                    // Dispose and is passed over by the empty catch.
                    try
                    {
                        pair.Value.Dispose();

                    }
                    catch
                    {
                    }
                }
                System.Console.WriteLine("エンジンの開放を実施");
            }
            catch (System.Exception e)
            {
                // Catches errors raised outside the per-item handler, such as a failure while
                // setting up the timer.
                System.Console.WriteLine("Error1:" + e.Message + e.StackTrace);
            }
        }



        #endregion



        #region # WEB SERVER

        /// <summary>
        /// Opens the listener on the loopback address only, using the same bitness-based port that
        /// a second instance forwards to. If opening fails, the error is printed and the main loop
        /// still runs, but later instances cannot hand over their files.
        /// </summary>
        static void InnerWebService_Start()
        {
 
            try
            {
                int PortNumber = (Environment.Is64BitProcess) ? 35741 : 35740; 
                WebServer_Inner = HttpServer.HttpListener.Create(IPAddress.Loopback, PortNumber);
                // OnRequest runs on the listener's threads, so it touches only FileList,
                // voiceThread and InstructionFolder, which it shares with the loop.
                WebServer_Inner.RequestReceived += (s, e) => OnRequest(s, e);
                WebServer_Inner.Start(5);
                System.Console.WriteLine("通信チャネル：http://127.0.0.1:" + PortNumber);

            }
            catch (System.Exception e)
            {
                System.Console.WriteLine("通信ポートがひらけません：" + e.Message + e.StackTrace);
            }
        }

        private static void OnRequest(object sender, RequestEventArgs e)
        {
            var request = e.Request;
            var response = e.Response;
            string fpath = Uri.UnescapeDataString(request.Uri.AbsolutePath);

            try
            {
                if (fpath.Substring(fpath.Length - 1) == "/") fpath += "index.html";
                fpath = Regex.Replace(fpath, @"(/|\.\./|\.\.\\)", "");
                // The comparison is made on the lowercased raw path, so /API/Play also matches.
                // Query parameters are not part of AbsolutePath.
                if (request.Uri.AbsolutePath.ToLower() == "/api/play")
                {
                    response.ContentType.Value = "text/html; charset=utf-8";
                    StreamWriter stream = new StreamWriter(response.Body) { AutoFlush = true };
                    // ParseQueryString decodes the value. A missing file parameter gives null,
                    // which makes InInstructionFolder return false and leads to a 403 reply.
                    var query = HttpUtility.ParseQueryString(request.Uri.Query.ToString());
                    // "quit" bypasses the folder check. Any other path must sit directly in the
                    // startup file's folder: with C:\work\a.json at startup, C:\work\b.json is
                    // accepted and C:\work\sub\c.json is refused. The comparison is an exact
                    // string match, so C:\Work and C:\work differ.
                    if (query["file"] != "quit" && !InInstructionFolder(query["file"]))
                    {
                        System.Console.WriteLine("[ERROR] 指示ファイルのフォルダの外なので受け付けません：" + query["file"]);
                        response.Status = HttpStatusCode.Forbidden;
                        stream.Write("forbidden");
                        return;
                    }
                    try
                    {
                        System.Console.WriteLine("着信しました。");
                        // The path is queued before voiceThread is set, so a loop released from
                        // WaitOne finds the entry waiting.
                        FileList.TryAdd(query["file"], Timeout.Infinite);
                        voiceThread.Set();
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine("[ERROR] 実行失敗：" + ex.Message);
                    }
                    System.Console.WriteLine(string.Format("発話待ちに登録：{0}", query["file"]));
                    System.Console.WriteLine("通信を一旦終了します。");
                    // "ok" is written even when TryAdd threw, because that exception is only
                    // printed.
                    stream.Write("ok");
                    stream.Flush();
                    return;
                }
                // Empties the queue and deletes each queued path that exists as a file. Entries
                // that are not files, such as "quit", are dropped without deletion. The item the
                // loop is already playing is not affected.
                if (request.Uri.AbsolutePath.ToLower() == "/api/clear")
                {
                    response.ContentType.Value = "text/html; charset=utf-8";
                    StreamWriter stream = new StreamWriter(response.Body) { AutoFlush = true };
                    try
                    {
                        System.Console.WriteLine("着信しました。");

                        while (FileList.Count > 0)
                        {
                            string textInQ = "";
                            FileList.TryTake(out textInQ, Timeout.Infinite);
                            System.Console.WriteLine("発話キューのクリアを実施");
                            if (System.IO.File.Exists(textInQ))
                            {
                                try
                                {
                                    System.IO.File.Delete(textInQ);
                                }
                                catch
                                {
                                }
                            }
                        }
                        System.Console.WriteLine("通信を一旦終了します。");
                        // Setting voiceThread wakes a sleeping loop. It finds the queue empty and
                        // then blocks in TryTake until a new entry arrives.
                        voiceThread.Set();
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine("[ERROR] 実行失敗：" + ex.Message);
                    }
                    stream.Write("ok");
                    stream.Flush();
                    return;
                }

                // Any other path gets a 500 status with a short text body.
                StreamWriter streamC = new StreamWriter(response.Body) { AutoFlush = true };
                streamC.Write("500 - Internal Error.");
                streamC.Flush();
                response.Status = HttpStatusCode.InternalServerError;

                return;
            }
            catch { /*ignore*/ }
        }


        /// <summary>
        /// Compares the directory of the full path with InstructionFolder by exact string equality.
        /// A null path, invalid characters or any other exception from Path give false.
        /// </summary>
        private static bool InInstructionFolder(string file)
        {
            try
            {
                return InstructionFolder != null && Path.GetDirectoryName(Path.GetFullPath(file)) == InstructionFolder;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lets a using block or an explicit Dispose close the web endpoint. The loop and timer are
        /// not touched.
        /// </summary>
        public void Dispose()
        {
            InnerWebService_Stop();
        }


        /// <summary>
        /// Stops the listener only if it was started and then drops the reference. A second call
        /// finds null and does nothing.
        /// </summary>
        static void InnerWebService_Stop()
        {
            try
            {
                if (WebServer_Inner != null)
                {
                    if (WebServer_Inner.IsStarted) WebServer_Inner.Stop();
                    WebServer_Inner = null;
                }
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine("通信ポートが閉鎖できません：" + e.Message+e.StackTrace);
            }
        }
        #endregion

        // helper
        #region # Helper Proc.

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static string YukarinetteEnc(string byt, string key)
        {
            // Takes the ASCII bytes of the text and XORs each with the key bytes in turn. bKeyC
            // runs 1..key length and wraps to 1, so with a 3-byte key the indexes used are 0, 1,
            // 2, 0, 1. Each result is written as three decimal digits: a result byte of 64 becomes
            // "064", so the output is always three times the input length.
            byte[] bytes = Encoding.ASCII.GetBytes(byt);
            byte[] bKey = Encoding.ASCII.GetBytes(key);

            int bKeyC = 0;
            string bRi = "";
            for (int i = 0; i < bytes.Length; i++)
            {
                if (bKeyC < bKey.Length)
                {
                    bKeyC++;
                }
                else
                {
                    bKeyC = 1;
                }

                bytes[i] = (byte)(bytes[i] ^ bKey[bKeyC - 1]);
                bRi += string.Format("{0:000}", bytes[i]);
            }
            return bRi;
        }

        /// <summary>
        /// YukarinetteDist reverses YukarinetteEnc for the same key. It reads three-digit groups
        /// back into bytes, XORs them with the cycling key, and returns the ASCII text. An input
        /// length that is not a multiple of three drops the trailing one or two characters: 7
        /// characters yield 2 bytes.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static string YukarinetteDist(string byt, string key)
        {

            byte[] bKey = Encoding.ASCII.GetBytes(key);
            byte[] bytes = new byte[byt.Length / 3];
            for (int i = 0; i < (byt.Length / 3); i++)
            {
                // byte.Parse throws FormatException for non-digits and OverflowException for
                // groups above 255, such as "300". This is why the input must come from
                // YukarinetteEnc's zero-padded output.
                bytes[i] = byte.Parse(byt.Substring(i * 3, 3));
            }

            int bKeyC = 0;
            for (int i = 0; i < bytes.Length; i++)
            {
                if (bKeyC < bKey.Length)
                {
                    bKeyC++;
                }
                else
                {
                    bKeyC = 1;
                }
                // The key index cycles exactly as in YukarinetteEnc. Since XOR is its own inverse,
                // applying the same key bytes in the same order restores the original bytes.
                bytes[i] = (byte)(bytes[i] ^ bKey[bKeyC - 1]);
            }

            // ASCII decoding turns any byte above 127 into '?', so only ASCII text round-trips
            // unchanged.
            return Encoding.ASCII.GetString(bytes);
        }

        #endregion


    }
}
