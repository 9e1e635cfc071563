using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Stubs;
using Xunit;

namespace TaldeNo.Tests
{
    public class TranscribeTests
    {
        static double[] Rounded(IEnumerable<ResponseData> responses)
        {
            // Rounding to three places lets 1/3 and 2/3 be compared as 0.333 and 0.667. Sorting
            // removes any dependence on arrival order.
            return responses.Select(response => Math.Round(response.ResponsePercentage, 3)).OrderBy(p => p).ToArray();
        }

        [Theory]
        [InlineData(ConvertWorkerParameter.GoogleSDK)]
        [InlineData(ConvertWorkerParameter.BaiduSDK)]
        public void TranscribesACutRecordingClipByClip(int service)
        {
            using (Conversion run = new Conversion())
            {
                // Twelve seconds cut into 5-second clips gives three clips, the last one shorter.
                Assert.Equal(APIRetCode.Success, run.Start(Audio.Speech(run.Folder, 12), service, 5));

                List<string> clips = run.WaitForComplete(60, 3).AudioFiles;
                Assert.Empty(run.Errors);
                Assert.Equal(3, clips.Count);
                // AudioInfo carries the recording's length in seconds, compared to 0 decimal
                // places.
                Assert.Equal(12, Assert.Single(run.Responses(ResponseType.AudioInfo)).AudioInfo, 0);
                // Cutting reports progress at the start and after each of the three clips: 0, 1/3,
                // 2/3 and 1.
                Assert.Equal(new[] { 0, 0.333, 0.667, 1 }, Rounded(run.Responses(ResponseType.HandleAudioProgress)));
                List<ResponseData> messages = run.Responses(ResponseType.Message);
                // Ordering the messages by each clip's place in the Complete list and comparing
                // shows that every clip got exactly one message.
                Assert.Equal(clips, messages.Select(message => message.AudioFile).OrderBy(clips.IndexOf));
                Assert.All(messages, message => Assert.NotEmpty(message.ResponseMessage.Trim()));
                // The test waits up to 5 s more for all three recognition progress reports, since
                // Complete alone does not guarantee they have all been recorded.
                Conversion.WaitFor(() => run.Responses(ResponseType.ConvertAudioProgress).Count == 3, 5);
                List<ResponseData> progress = run.Responses(ResponseType.ConvertAudioProgress).OrderBy(p => p.ResponsePercentage).ToList();
                Assert.Equal(new[] { 0.333, 0.667, 1 }, Rounded(progress));
                // Sorted by percentage, the progress reports name the clips in cut order, so each
                // report marks one more clip done.
                Assert.Equal(clips, progress.Select(p => p.AudioFile));
            }
        }

        [Fact]
        public void SendsTheWholeRecordingAsTheOneClipWhenCuttingIsOff()
        {
            using (Conversion run = new Conversion())
            {
                string recording = Audio.Speech(run.Folder, 8);
                // With cutting off and clip length 0, the recording itself is the only clip and no
                // cutting progress is reported.
                Assert.Equal(APIRetCode.Success, run.Start(recording, ConvertWorkerParameter.GoogleSDK, 0, false));

                Assert.Equal(new[] { recording }, run.WaitForComplete(30, 1).AudioFiles);
                Assert.Equal(recording, Assert.Single(run.Responses(ResponseType.Message)).AudioFile);
                Assert.Empty(run.Responses(ResponseType.HandleAudioProgress));
            }
        }

        [Theory]
        [InlineData(GoogleAudioLang.LANG_Basque_Spain, "eu-ES")]
        [InlineData(GoogleAudioLang.LANG_Galician_Spain, "gl-ES")]
        public void AsksTheServiceForTheLanguageOfTheCallersConstant(string lang, string code)
        {
            using (Conversion run = new Conversion())
            {
                // Called directly to pass the library's language constant instead of the en-US
                // that Conversion uses.
                run.Converter.ConvertAudioToText(Audio.Speech(run.Folder, 3), lang, ConvertWorkerParameter.GoogleSDK, 0, false);

                run.WaitForComplete(30, 1);
                // The first file from WelsaRexObjectTests.Logs must record the code sent, for
                // example lang=eu-ES for LANG_Basque_Spain.
                Assert.Contains("lang=" + code + Environment.NewLine, File.ReadAllText(WelsaRexObjectTests.Logs()[0]));
            }
        }

        [Fact]
        public void RefusesASecondRunWhileOneRunsAndTakesANewOneAfterComplete()
        {
            using (Conversion run = new Conversion())
            {
                string recording = Audio.Speech(run.Folder, 4);
                Assert.Equal(APIRetCode.Success, run.Start(recording, ConvertWorkerParameter.GoogleSDK, 0, false));
                // The second call comes while the first run is going, so it returns IsBusy.
                Assert.Equal(APIRetCode.IsBusy, run.Start(recording, ConvertWorkerParameter.GoogleSDK, 0, false));
                run.WaitForComplete(30);

                // After Complete the same converter accepts a new run, whose Complete is the
                // second one recorded.
                Assert.Equal(APIRetCode.Success, run.Start(recording, ConvertWorkerParameter.GoogleSDK, 0, false));
                Conversion.WaitFor(() => run.Responses(ResponseType.Complete).Count == 2, 30);
            }
        }

        [Fact]
        public void ReportsSilenceThroughGoogleAsNoTextWithTheBodyAndCompletes()
        {
            using (Conversion run = new Conversion())
            {
                run.Start(Audio.Silence(run.Folder, 3), ConvertWorkerParameter.GoogleSDK, 0, false);

                run.WaitForComplete(30);
                ErrorResponse error = Assert.Single(run.Errors);
                Assert.Equal(ErrorType.SollaNoError, error.mErrorType);
                Assert.Equal((int)SollanoErrorCode.Google_NoAudioText, error.ErrorCode);
                // The error carries the reply body, here the empty result line.
                Assert.Contains("{\"result\":[]}", error.ErrorString);
                Assert.Empty(run.Responses(ResponseType.Message));
            }
        }

        [Fact]
        public void PassesOverSilenceThroughBaiduAndCompletes()
        {
            using (Conversion run = new Conversion())
            {
                run.Start(Audio.Silence(run.Folder, 3), ConvertWorkerParameter.BaiduSDK, 0, false);

                run.WaitForComplete(30);
                Assert.Empty(run.Errors);
                Assert.Empty(run.Responses(ResponseType.Message));
            }
        }

        [Fact]
        public void ReportsATokenTheServerDidNotIssueWithTheKeyUsed()
        {
            using (Conversion run = new Conversion())
            {
                // The second server keeps its own set of issued tokens, so the token from the
                // first server is unknown there and recognition answers 3302.
                string otherAddress = Conversion.FreeAddress();
                SpeechServer other = new SpeechServer(otherAddress);
                other.Start();
                WelsaRexObject.SetBaiduServerUrl(run.Address + "oauth/2.0/token", otherAddress + "server_api");
                run.Start(Audio.Speech(run.Folder, 3), ConvertWorkerParameter.BaiduSDK, 0, false);

                ErrorResponse error = run.WaitForErrorAndNoComplete(30);
                other.Stop();
                Assert.Equal(ErrorType.SollaNoError, error.mErrorType);
                Assert.Equal((int)SollanoErrorCode.Baidu_VeriFailure, error.ErrorCode);
                Assert.Equal("3302", error.ErrorString);
                // The key used is reported as the API key and secret joined by a colon.
                Assert.Equal("api-key:secret", error.ErrorKey);
            }
        }

        [Fact]
        public void SendsAClipLongerThanFifteenSecondsToGoogleInTwoPiecesAndJoinsTheirText()
        {
            using (Conversion run = new Conversion())
            {
                run.Start(Audio.Speech(run.Folder, 25), ConvertWorkerParameter.GoogleSDK, 20);

                // The 150 s limit leaves time for the refused call, the two pieces and the second
                // clip.
                List<string> clips = run.WaitForComplete(150, 2).AudioFiles;
                Assert.Empty(run.Errors);
                string text = Assert.Single(run.Responses(ResponseType.Message), message => message.AudioFile == clips[0]).ResponseMessage;
                // Both pieces were recognised: the joining space is neither first nor last.
                Assert.Equal(text.Trim(), text);
                Assert.Contains(" ", text);
            }
        }

        [Fact]
        public void ReportsAnUnreachableBaiduServerAfterTheRetries()
        {
            using (Conversion run = new Conversion())
            {
                // Nothing listens on this freshly freed port, so every call to it fails to
                // connect.
                string nobody = Conversion.FreeAddress();
                WelsaRexObject.SetBaiduServerUrl(nobody + "oauth/2.0/token", nobody + "server_api");
                run.Start(Audio.Speech(run.Folder, 3), ConvertWorkerParameter.BaiduSDK, 0, false);

                // Sixty seconds rather than 30 leaves time for the library's retries.
                Assert.Equal(ErrorType.WebError, run.WaitForErrorAndNoComplete(60).mErrorType);
            }
        }
    }
}
