// Stand-in for Google's and Baidu's speech services, which this machine cannot reach. It answers
// the three calls that the TaldeNo converters make, on the loopback prefix it is given, and
// recognises each clip for real: ffmpeg turns the audio into 16 kHz mono PCM and Debian's
// pocketsphinx (English model) writes out what it hears.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class SpeechServer
    {
        /// <summary>Google answers 400 for a clip longer than this; the converter then re-sends it in 15-second pieces.</summary>
        const double GoogleMaxSeconds = 15;

        readonly HttpListener Listener = new HttpListener();
        readonly HashSet<string> IssuedTokens = new HashSet<string>();

        public SpeechServer(string Prefix)
        {
            Listener.Prefixes.Add(Prefix);
        }

        public void Start()
        {
            Listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            Listener.Close();
        }

        static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8080/";
            new SpeechServer(prefix).Start();
            Console.WriteLine("Speech server stand-in listening on " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = Listener.GetContext();
                }
                catch (Exception)
                {
                    return;   // stopped
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        void Answer(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                string route = request.HttpMethod + " " + request.Url.AbsolutePath;
                if (route == "POST /speech-api/v2/recognize")
                    GoogleRecognize(context);
                else if (route == "GET /oauth/2.0/token")
                    BaiduToken(context);
                else if (route == "POST /server_api")
                    BaiduServerApi(context);
                else
                    Reply(context, 404, "{\"error\":\"no such call\"}");
            }
            catch (Exception exc)
            {
                try
                {
                    Reply(context, 500, JsonConvert.SerializeObject(new { error = exc.Message }));
                }
                catch (Exception)
                {
                    // the client has gone
                }
            }
        }

        void GoogleRecognize(HttpListenerContext context)
        {
            string contentType = context.Request.ContentType ?? "";
            int rateAt = contentType.IndexOf("rate=");
            int rate = rateAt == -1 ? 16000 : int.Parse(contentType.Substring(rateAt + 5).Split(';')[0].Trim());
            byte[] pcm = ToPcm(ReadBody(context.Request), rate);
            if (pcm == null)
            {
                Reply(context, 400, "{\"error\":{\"code\":400,\"message\":\"Invalid audio.\"}}");
                return;
            }
            if (pcm.Length / 32000.0 > GoogleMaxSeconds)
            {
                Reply(context, 400, "{\"error\":{\"code\":400,\"message\":\"Audio is longer than 15 seconds.\"}}");
                return;
            }
            string text = Recognise(pcm);
            string body = "{\"result\":[]}\n";
            if (text.Length > 0)
            {
                var alternative = new { transcript = text };
                body += JsonConvert.SerializeObject(new { result = new[] { new { alternative = new[] { alternative }, final = true } }, result_index = 0 }) + "\n";
            }
            Reply(context, 200, body);
        }

        void BaiduToken(HttpListenerContext context)
        {
            string id = context.Request.QueryString["client_id"];
            string secret = context.Request.QueryString["client_secret"];
            // Any non-empty id and secret get a token here, and grant_type is not checked. Baidu's
            // real service issues a token only for a registered API key and secret.
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(secret))
            {
                Reply(context, 401, "{\"error\":\"invalid_client\",\"error_description\":\"unknown client id\"}");
                return;
            }
            string token = Guid.NewGuid().ToString("N");
            lock (IssuedTokens)
                IssuedTokens.Add(token);
            Reply(context, 200, JsonConvert.SerializeObject(new { access_token = token, expires_in = 2592000 }));
        }

        void BaiduServerApi(HttpListenerContext context)
        {
            JObject call;
            byte[] speech = null;
            try
            {
                call = JObject.Parse(Encoding.UTF8.GetString(ReadBody(context.Request)));
                foreach (string field in new[] { "format", "rate", "channel", "token", "cuid", "len", "speech" })
                    if (call[field] == null)
                        call = null;
                if (call != null)
                    speech = Convert.FromBase64String((string)call["speech"]);
            }
            catch (Exception)
            {
                call = null;
            }
            if (call == null || speech.Length != (int)call["len"])
            {
                BaiduReply(context, 3300, "speech param error", null);
                return;
            }
            bool issued;
            lock (IssuedTokens)
                issued = IssuedTokens.Contains((string)call["token"]);
            if (!issued)
            {
                BaiduReply(context, 3302, "authentication failed", null);
                return;
            }
            byte[] pcm = ToPcm(speech, (int)call["rate"]);
            string text = pcm == null ? "" : Recognise(pcm);
            if (text.Length == 0)
                BaiduReply(context, 3301, "speech quality error", null);
            else
                BaiduReply(context, 0, "success.", text);
        }

        static void BaiduReply(HttpListenerContext context, int code, string message, string text)
        {
            string[] result = text == null ? null : new[] { text };
            Reply(context, 200, JsonConvert.SerializeObject(new { corpus_no = "", err_msg = message, err_no = code, result, sn = Guid.NewGuid().ToString("N") }));
        }

        static byte[] ReadBody(HttpListenerRequest request)
        {
            using (MemoryStream body = new MemoryStream())
            {
                request.InputStream.CopyTo(body);
                return body.ToArray();
            }
        }

        static void Reply(HttpListenerContext context, int status, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// A wav file is read as it is; anything else as raw 16-bit mono PCM at the given rate.
        /// Returns 16 kHz mono 16-bit PCM, or null when ffmpeg cannot read the audio.
        /// </summary>
        static byte[] ToPcm(byte[] audio, int rate)
        {
            string input = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string output = input + ".raw";
            try
            {
                File.WriteAllBytes(input, audio);
                bool wav = audio.Length >= 4 && Encoding.ASCII.GetString(audio, 0, 4) == "RIFF";
                string format = wav ? "" : "-f s16le -ar " + rate + " -ac 1 ";
                if (Run("ffmpeg", "-v error -y " + format + "-i \"" + input + "\" -ar 16000 -ac 1 -f s16le \"" + output + "\"") == null)
                    return null;
                return File.ReadAllBytes(output);
            }
            finally
            {
                File.Delete(input);
                File.Delete(output);
            }
        }

        static string Recognise(byte[] pcm)
        {
            string input = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".raw");
            try
            {
                File.WriteAllBytes(input, pcm);
                string text = Run("pocketsphinx_continuous", "-infile \"" + input + "\" -logfn /dev/null") ?? "";
                return string.Join(" ", text.Split(new[] { '\n', '\r', ' ' }, StringSplitOptions.RemoveEmptyEntries));
            }
            finally
            {
                File.Delete(input);
            }
        }

        /// <summary>Runs a program and returns what it printed, or null when it failed.</summary>
        static string Run(string program, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode == 0 ? output : null;
            }
        }
    }
}
