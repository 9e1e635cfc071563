/*
 * Runs one speech-to-text conversion from the command line. It checks the arguments and gives the
 * library the chosen service's key, both services' addresses built from one base address, an
 * ffmpeg folder and a temporary work folder. It then starts the conversion and blocks until the
 * Complete response or any error arrives. The exit code is 2 for too few arguments, 1 when the
 * library refuses the request and 0 when it accepts it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using TaldeNo;

namespace Example
{
    /// <summary>
    /// Turns one recording into text through the TaldeNo library, as a calling program does.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Baidu needs an API key and a secret, so it takes seven arguments; Google takes one
            // key and needs six.
            if (args.Length < 6 || (args[1] == "baidu" && args.Length < 7))
            {
                Console.WriteLine("usage: Example.exe <audio file> google|baidu <language> <clip seconds> <server address> <google key> | <api key> <secret>");
                return 2;
            }
            string server = args[4].TrimEnd('/') + "/";
            int service = args[1] == "baidu" ? ConvertWorkerParameter.BaiduSDK : ConvertWorkerParameter.GoogleSDK;
            if (service == ConvertWorkerParameter.BaiduSDK)
                WelsaRexObject.SetBaiduAPIKeyList(new List<BaiduSpeechKey> { new BaiduSpeechKey(args[5], args[6]) });
            else
                WelsaRexObject.SetGoogleAPIKeyList(new List<string> { args[5] });
            // Both services' addresses are set whichever service is chosen, all under the one base
            // address.
            WelsaRexObject.SetGoogleServerUrl(server + "speech-api/v2/recognize");
            WelsaRexObject.SetBaiduServerUrl(server + "oauth/2.0/token", server + "server_api");
            // The ffmpeg folder is the stubs folder four levels above the program's own folder.
            WelsaRexObject.SetffMpegFolderPath(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs")));
            WelsaRexObject.SetTmpWorkDirectory(Path.Combine(Path.GetTempPath(), "taldeno-example"));

            // Either handler sets this, and Main waits on it only when the request was accepted.
            ManualResetEvent finished = new ManualResetEvent(false);
            WelsaRexObject converter = new WelsaRexObject();
            converter.Init(
                (guid, response) =>
                {
                    Console.WriteLine("{0}: text \"{1}\", clip {2}, {3:P0}, duration {4} s, clips [{5}]",
                        response.mResponseType, response.ResponseMessage, response.AudioFile, response.ResponsePercentage,
                        response.AudioInfo, response.AudioFiles == null ? "" : string.Join(", ", response.AudioFiles));
                    // Other response types, such as progress and clip text, are only printed;
                    // Complete ends the wait.
                    if (response.mResponseType == ResponseType.Complete)
                        finished.Set();
                },
                (guid, error) =>
                {
                    Console.WriteLine("Error {0}: code {1}, \"{2}\", key {3}", error.mErrorType, error.ErrorCode, error.ErrorString, error.ErrorKey);
                    // Any error ends the wait just as Complete does.
                    finished.Set();
                });

            // The clip length in seconds comes from the fourth argument; int.Parse throws if it is
            // not a whole number.
            APIRetCode code = converter.ConvertAudioToText(args[0], args[2], service, int.Parse(args[3]));
            Console.WriteLine("ConvertAudioToText: " + code);
            if (code == APIRetCode.Success)
                finished.WaitOne();
            converter.UnInit();
            return code == APIRetCode.Success ? 0 : 1;
        }
    }
}
