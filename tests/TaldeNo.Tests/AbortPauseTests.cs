using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace TaldeNo.Tests
{
    public class AbortPauseTests
    {
        /// <summary>Takes one request on a free loopback port, reads it whole and never answers.</summary>
        sealed class SilentServer : IDisposable
        {
            public readonly string Address = Conversion.FreeAddress();
            public readonly ManualResetEvent Arrived = new ManualResetEvent(false);
            readonly HttpListener Listener = new HttpListener();

            public SilentServer()
            {
                Listener.Prefixes.Add(Address);
                Listener.Start();
                Listener.BeginGetContext(result =>
                {
                    try
                    {
                        Listener.EndGetContext(result).Request.InputStream.CopyTo(Stream.Null);
                        Arrived.Set();
                    }
                    catch (Exception)
                    {
                        // closed
                    }
                }, null);
            }

            public void Dispose()
            {
                Listener.Close();
            }
        }

        static void AssertAbortedAndReady(Conversion run, string recording, int service)
        {
            ErrorResponse error = run.WaitForErrorAndNoComplete(30);
            Assert.Equal(ErrorType.SollaNoError, error.mErrorType);
            Assert.Equal((int)SollanoErrorCode.Abort, error.ErrorCode);
            Assert.Equal("PP_Abort", error.ErrorString);

            WelsaRexObject.SetGoogleServerUrl(run.Address + "speech-api/v2/recognize");
            WelsaRexObject.SetBaiduServerUrl(run.Address + "oauth/2.0/token", run.Address + "server_api");
            Assert.Equal(APIRetCode.Success, run.Start(recording, service, 0, false));
            run.WaitForComplete(30, 1);
        }

        [Theory]
        [InlineData(ConvertWorkerParameter.GoogleSDK)]
        [InlineData(ConvertWorkerParameter.BaiduSDK)]
        public void AbortsWhileAClipsRequestIsInFlight(int service)
        {
            using (Conversion run = new Conversion())
            using (SilentServer silent = new SilentServer())
            {
                WelsaRexObject.SetGoogleServerUrl(silent.Address + "speech-api/v2/recognize");
                WelsaRexObject.SetBaiduServerUrl(run.Address + "oauth/2.0/token", silent.Address + "server_api");
                string recording = Audio.Speech(run.Folder, 12);
                run.Start(recording, service, 5);

                Assert.True(silent.Arrived.WaitOne(30000));
                run.Converter.AbortConvertAudioToText();

                AssertAbortedAndReady(run, Audio.Speech(run.Folder, 3), service);
            }
        }

        [Fact]
        public void AbortsWhileTheRecordingIsBeingCut()
        {
            using (Conversion run = new Conversion())
            {
                run.OnResponse = response =>
                {
                    if (response.mResponseType == ResponseType.HandleAudioProgress && response.ResponsePercentage == 0)
                        run.Converter.AbortConvertAudioToText();
                };
                run.Start(Audio.Speech(run.Folder, 25), ConvertWorkerParameter.GoogleSDK, 1);

                AssertAbortedAndReady(run, Audio.Speech(run.Folder, 3), ConvertWorkerParameter.GoogleSDK);
                // The cut stopped short of its 25 clips.
                Assert.InRange(Directory.GetFiles(Path.Combine(run.Folder, "clips")).Length, 1, 24);
            }
        }

        [Fact]
        public void AbortsBetweenTwoClips()
        {
            using (Conversion run = new Conversion())
            {
                run.OnResponse = response =>
                {
                    if (response.mResponseType == ResponseType.ConvertAudioProgress)
                        run.Converter.AbortConvertAudioToText();
                };
                run.Start(Audio.Speech(run.Folder, 12), ConvertWorkerParameter.BaiduSDK, 5);

                AssertAbortedAndReady(run, Audio.Speech(run.Folder, 3), ConvertWorkerParameter.BaiduSDK);
            }
        }

        [Fact]
        public void PausesAfterTheClipInHandAndGoesOnAtResume()
        {
            using (Conversion run = new Conversion())
            {
                run.OnResponse = response =>
                {
                    if (response.mResponseType == ResponseType.Message)
                        run.Converter.PauseConvertAudioToText(true);
                };
                run.Start(Audio.Speech(run.Folder, 12), ConvertWorkerParameter.GoogleSDK, 5);

                Conversion.WaitFor(() => run.Responses(ResponseType.Message).Count > 0, 30);
                run.OnResponse = response => { };
                // Past the wait between clips, so a clip already on its way has arrived.
                Thread.Sleep(10000);
                int sent = run.Responses(ResponseType.Message).Count;
                Assert.InRange(sent, 1, 2);
                Thread.Sleep(4000);
                Assert.Equal(sent, run.Responses(ResponseType.Message).Count);
                Assert.Empty(run.Responses(ResponseType.Complete));

                run.Converter.PauseConvertAudioToText(false);
                Assert.Equal(3, run.WaitForComplete(30, 3).AudioFiles.Count);
                Assert.Empty(run.Errors);
            }
        }

        [Fact]
        public void AbortsWhilePausedWithoutAResume()
        {
            using (Conversion run = new Conversion())
            {
                run.OnResponse = response =>
                {
                    if (response.mResponseType == ResponseType.Message)
                        run.Converter.PauseConvertAudioToText(true);
                };
                run.Start(Audio.Speech(run.Folder, 12), ConvertWorkerParameter.GoogleSDK, 5);
                Conversion.WaitFor(() => run.Responses(ResponseType.Message).Count > 0, 30);

                run.Converter.AbortConvertAudioToText();

                AssertAbortedAndReady(run, Audio.Speech(run.Folder, 3), ConvertWorkerParameter.GoogleSDK);
            }
        }
    }
}
