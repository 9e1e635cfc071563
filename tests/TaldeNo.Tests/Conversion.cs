using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Stubs;
using Xunit;

namespace TaldeNo.Tests
{
    /// <summary>
    /// A conversion as a caller drives it: the speech server stand-in on a free loopback port, the
    /// library pointed at it, and what the two handlers receive.
    /// </summary>
    sealed class Conversion : IDisposable
    {
        public readonly string Folder = Audio.NewFolder();
        public readonly string Address = FreeAddress();
        public readonly WelsaRexObject Converter = new WelsaRexObject();
        readonly SpeechServer Server;
        readonly List<ResponseData> AllResponses = new List<ResponseData>();
        readonly List<ErrorResponse> AllErrors = new List<ErrorResponse>();
        /// <summary>Called on each response, as the caller's own handler would be.</summary>
        public Action<ResponseData> OnResponse = response => { };

        public Conversion()
        {
            Server = new SpeechServer(Address);
            Server.Start();
            // These setters are static, so each Conversion replaces the settings of the one before
            // it.
            WelsaRexObject.SetGoogleAPIKeyList(new List<string> { "google-key" });
            WelsaRexObject.SetBaiduAPIKeyList(new List<BaiduSpeechKey> { new BaiduSpeechKey("api-key", "secret") });
            WelsaRexObject.SetffMpegFolderPath(Audio.StubsFolder);
            // Clips are written under a clips subfolder, whose files AbortPauseTests counts.
            WelsaRexObject.SetTmpWorkDirectory(Path.Combine(Folder, "clips"));
            WelsaRexObject.SetGoogleServerUrl(Address + "speech-api/v2/recognize");
            WelsaRexObject.SetBaiduServerUrl(Address + "oauth/2.0/token", Address + "server_api");
            Converter.Init(
                (guid, response) =>
                {
                    lock (AllResponses)
                        AllResponses.Add(response);
                    // OnResponse runs after the response is recorded, so an action it takes
                    // already sees that response in the lists.
                    OnResponse(response);
                },
                (guid, error) => { lock (AllErrors) AllErrors.Add(error); });
        }

        public static string FreeAddress()
        {
            // Port 0 makes the system pick a free port. The listener is stopped at once so the
            // caller can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        public APIRetCode Start(string recording, int service, int cuttedSecond, bool cut = true)
        {
            return Converter.ConvertAudioToText(recording, "en-US", service, cuttedSecond, cut);
        }

        public List<ResponseData> Responses(ResponseType type)
        {
            lock (AllResponses)
                return AllResponses.FindAll(response => response.mResponseType == type);
        }

        public List<ErrorResponse> Errors
        {
            // Returns a copy, so callers can go through it without holding the lock.
            get { lock (AllErrors) return new List<ErrorResponse>(AllErrors); }
        }

        /// <summary>Waits for the run's Complete and for the given number of clip messages.</summary>
        public ResponseData WaitForComplete(int seconds, int messages = 0)
        {
            // Waits for both conditions, because tests read the clip messages right after this
            // returns.
            WaitFor(() => Responses(ResponseType.Complete).Count > 0 && Responses(ResponseType.Message).Count >= messages, seconds);
            return Responses(ResponseType.Complete)[0];
        }

        /// <summary>Waits for an error, then long enough to see that no Complete follows.</summary>
        public ErrorResponse WaitForErrorAndNoComplete(int seconds)
        {
            WaitFor(() => Errors.Count > 0, seconds);
            // The pause gives any Complete that follows the error 1.5 s to arrive before the
            // assertion.
            Thread.Sleep(1500);
            Assert.Empty(Responses(ResponseType.Complete));
            // Assert.Single also fails if a second error was reported.
            return Assert.Single(Errors);
        }

        public static void WaitFor(Func<bool> done, int seconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!done())
            {
                // Once the limit passes, the failed assertion throws and ends the wait; until then
                // done is checked every 100 ms.
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out after " + seconds + " s");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            Converter.UnInit();
            Server.Stop();
        }
    }
}
