/*
 * Tests that aborting a conversion at each stage ends it with a single PP_Abort error and no
 * Complete. The stages are while a clip's request waits on a server that never answers, while the
 * recording is cut, between clips, and while paused. Each test then checks that the same converter
 * accepts and finishes a new run. Another test checks that a pause taken early holds back later
 * clips until resume. The abort or pause is fired from the response handler on the first response
 * of a chosen type.
 */
using System;
using System.IO;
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
                        // Arrived is set only after the whole body has been read, so an abort that
                        // follows comes while the library is waiting for an answer.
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

        /// <summary>Calls the action once, on the first response of the given type.</summary>
        static void OnFirst(Conversion run, ResponseType type, Action action)
        {
            // Interlocked.Exchange lets only the first matching response run the action, even if
            // responses arrive on several threads.
            int seen = 0;
            run.OnResponse = response =>
            {
                if (response.mResponseType == type && Interlocked.Exchange(ref seen, 1) == 0)
                    action();
            };
        }

        /// <summary>Pauses while the recording is cut, so the worker stops after the first clip.</summary>
        static void StartAndPauseAfterTheFirstClip(Conversion run)
        {
            OnFirst(run, ResponseType.AudioInfo, () => run.Converter.PauseConvertAudioToText(true));
            // Twelve seconds cut into 5-second clips gives three clips.
            run.Start(Audio.Speech(run.Folder, 12), ConvertWorkerParameter.GoogleSDK, 5);
            // One Message response shows the first clip was recognised before the pause took hold.
            Conversion.WaitFor(() => run.Responses(ResponseType.Message).Count > 0, 30);
        }

        static void AssertAbortedAndReady(Conversion run, int service)
        {
            ErrorResponse error = run.WaitForErrorAndNoComplete(30);
            Assert.Equal(ErrorType.SollaNoError, error.mErrorType);
            Assert.Equal((int)SollanoErrorCode.Abort, error.ErrorCode);
            Assert.Equal("PP_Abort", error.ErrorString);

            WelsaRexObject.SetGoogleServerUrl(run.Address + "speech-api/v2/recognize");
            WelsaRexObject.SetBaiduServerUrl(run.Address + "oauth/2.0/token", run.Address + "server_api");
            // A 3-second recording sent whole (cutting off, clip length 0) gives exactly one clip
            // message when the converter is usable again.
            Assert.Equal(APIRetCode.Success, run.Start(Audio.Speech(run.Folder, 3), service, 0, false));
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
                run.Start(Audio.Speech(run.Folder, 12), service, 5);

                // Aborting only after the clip's request has fully arrived puts the abort while
                // that request is unanswered.
                Assert.True(silent.Arrived.WaitOne(30000));
                run.Converter.AbortConvertAudioToText();

                AssertAbortedAndReady(run, service);
            }
        }

        [Fact]
        public void AbortsWhileTheRecordingIsBeingCut()
        {
            using (Conversion run = new Conversion())
            {
                OnFirst(run, ResponseType.HandleAudioProgress, run.Converter.AbortConvertAudioToText);
                // Twenty-five 1-second clips make the cut long enough for the first progress
                // report to come before it ends.
                run.Start(Audio.Speech(run.Folder, 25), ConvertWorkerParameter.GoogleSDK, 1);

                AssertAbortedAndReady(run, ConvertWorkerParameter.GoogleSDK);
                // The cut stopped short of its 25 clips.
                Assert.InRange(Directory.GetFiles(Path.Combine(run.Folder, "clips")).Length, 1, 24);
            }
        }

        [Fact]
        public void AbortsBetweenTwoClips()
        {
            using (Conversion run = new Conversion())
            {
                // Aborting on the first clip's progress report, here through Baidu, puts the abort
                // after one clip and before the next.
                OnFirst(run, ResponseType.ConvertAudioProgress, run.Converter.AbortConvertAudioToText);
                run.Start(Audio.Speech(run.Folder, 12), ConvertWorkerParameter.BaiduSDK, 5);

                AssertAbortedAndReady(run, ConvertWorkerParameter.BaiduSDK);
            }
        }

        [Fact]
        public void PausesAfterTheClipInHandAndGoesOnAtResume()
        {
            using (Conversion run = new Conversion())
            {
                StartAndPauseAfterTheFirstClip(run);

                // Longer than the wait between clips and a clip's recognition.
                Thread.Sleep(8000);
                // Only the first clip's text arrived during the pause, and the run did not
                // complete.
                Assert.Single(run.Responses(ResponseType.Message));
                Assert.Empty(run.Responses(ResponseType.Complete));

                run.Converter.PauseConvertAudioToText(false);
                // After resume the remaining clips are recognised, and the Complete lists all
                // three.
                Assert.Equal(3, run.WaitForComplete(30, 3).AudioFiles.Count);
                Assert.Empty(run.Errors);
            }
        }

        [Fact]
        public void AbortsWhilePausedWithoutAResume()
        {
            using (Conversion run = new Conversion())
            {
                StartAndPauseAfterTheFirstClip(run);

                // No resume is called, so the abort alone has to end the paused run.
                run.Converter.AbortConvertAudioToText();

                AssertAbortedAndReady(run, ConvertWorkerParameter.GoogleSDK);
                // The paused run's first clip and the new run's one clip.
                Assert.Equal(2, run.Responses(ResponseType.Message).Count);
            }
        }
    }
}
