/*
 * Runs speech-to-text over an audio file on a BackgroundWorker, using either the Google or the
 * Baidu recognizer, and reports the results to two caller-supplied delegates. The caller sets the
 * key lists, server URLs and folders through the static setters, and Init stores the handlers.
 * ConvertAudioToText checks that a key is available and then starts ConvertWorker_DoWork with a
 * ConvertWorkerParameter. The worker can cut the audio into pieces with ffmpeg, sends each piece
 * to a recognizer in turn, and posts every callback, progress step and error as a WorkerChanged
 * through ReportProgress. ConvertWorker_ProgressChanged turns these into ResponseData or
 * ErrorResponse for the handlers, and ConvertWorker_RunWorkerCompleted sends Complete unless the
 * run stopped early. Abort and pause are static flags shared by all instances; each start resets
 * them, and the worker polls them between pieces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;

namespace TaldeNo
{
    #region Response
    /// <summary>
    /// One message to the response handler. Which fields are filled depends on mResponseType, as
    /// set in ConvertWorker_ProgressChanged and ConvertWorker_RunWorkerCompleted, and the other
    /// fields keep their defaults.
    /// </summary>
    public class ResponseData
    {
        public ResponseType    mResponseType;
        public string          ResponseMessage;     //Response message
        public double          ResponsePercentage;  //Response percentage
        public string          AudioFile;           //convert finish audio file
        public List<string>    AudioFiles;          //Complete return all transfer files
        public double          AudioInfo;           //return duration
    }

    /// <summary>
    /// Error passed to the error handler. For errors raised inside DoWork, ErrorCode is a
    /// SollanoErrorCode value when mErrorType is SollaNoError, and a Win32 native code or -1 when
    /// it is SystemError; recognizer errors pass through as given.
    /// </summary>
    public class ErrorResponse
    {
        public ErrorType mErrorType;
        public int       ErrorCode;
        public string    ErrorString;
        public string    ErrorKey;
    }
    #endregion
 
    #region Message queue
    /// <summary>
    /// Carries the arguments from ConvertAudioToText to the worker thread as the RunWorkerAsync
    /// argument.
    /// </summary>
    public class ConvertWorkerParameter
    {
        /// <summary>
        /// Only these two OnlineSTTType values are accepted; any other value makes
        /// ConvertAudioToText return ParameterError.
        /// </summary>
        public const int GoogleSDK = 1;
        public const int BaiduSDK = 2;

        public string AudioFilePath;
        public string Lang;
        public int OnlineSTTType;
        /// <summary>
        /// Passed only to the ffmpeg cutting step; ConvertAudioToText rejects values below 1 only
        /// when that step is on.
        /// </summary>
        public int CuttedSecond;
        public bool UseffMpegToConvertAudioFile;
    }

    /// <summary>
    /// Payload carried as the UserState of each ReportProgress call to
    /// ConvertWorker_ProgressChanged; mMessageType decides which of the other fields are read
    /// there.
    /// </summary>
    internal class WorkerChanged
    {
        public MessageType    mMessageType;   //Message Type
        public string         ResponseMSG;    //Response Message
        public ErrorType      mErrorType;     //Error Type
        public string         ErrorMSG;       //Error Message
        public int            ErrorCode;      //Error code
        public string         ErrorKey;       //Error Key
        public double         WorkProgress;   //Work progress  
        public string         WorkFilePath;   //Complete converted audio path      
        public double         AudioDuration;  //Audio duration
    }

    #endregion

    #region Google Audio Lang
    /// <summary>
    /// Language code constants for the Lang argument with the Google recognizer; nothing in this
    /// class checks Lang against them.
    /// </summary>
    public class GoogleAudioLang
    {
        //Speech-to-Text supported languages
        public const string LANG_Afrikaans_South_Africa             = "af-ZA"  ;
        public const string LANG_Indonesian_Indonesia               = "id-ID"  ;
        public const string LANG_Malay_Malaysia                     = "ms-MY"  ;
        public const string LANG_Catalan_Spain                      = "ca-ES"  ;
        public const string LANG_Czech_Czech_Republic               = "cs-CZ"  ;
        public const string LANG_Danish_Denmark                     = "da-DK"  ;
        public const string LANG_German_Germany                     = "de-DE"  ;
        public const string LANG_English_Australia                  = "en-AU"  ;
        public const string LANG_English_Canada                     = "en-CA"  ;
        public const string LANG_English_United_Kingdom             = "en-GB"  ;
        public const string LANG_English_India                      = "en-IN"  ;
        public const string LANG_English_Ireland                    = "en-IE"  ;
        public const string LANG_English_NewZealand                 = "en-NZ"  ;
        public const string LANG_English_Philippines                = "en-PH"  ;
        public const string LANG_English_South_Africa               = "en-ZA"  ;
        public const string LANG_English_United_States              = "en-US"  ;
        public const string LANG_Spanish_Argentina                  = "es-AR"  ;
        public const string LANG_Spanish_Bolivia                    = "es-BO"  ;
        public const string LANG_Spanish_Chile                      = "es-CL"  ;
        public const string LANG_Spanish_Colombia                   = "es-CO"  ;
        public const string LANG_Spanish_Costa_Rica                 = "es-CR"  ;
        public const string LANG_Spanish_Ecuador                    = "es-EC"  ;
        public const string LANG_Spanish_El_Salvador                = "es-SV"  ;
        public const string LANG_Spanish_Spain                      = "es-ES"  ;
        public const string LANG_Spanish_United_States              = "es-US"  ;
        public const string LANG_Spanish_Guatemala                  = "es-GT"  ;
        public const string LANG_Spanish_Honduras                   = "es-HN"  ;
        public const string LANG_Spanish_Mexico                     = "es-MX"  ;
        public const string LANG_Spanish_Nicaragua                  = "es-NI"  ;
        public const string LANG_Spanish_Panama                     = "es-PA"  ;
        public const string LANG_Spanish_Paraguay                   = "es-PY"  ;
        public const string LANG_Spanish_Peru                       = "es-PE"  ;
        public const string LANG_Spanish_Puerto_Rico                = "es-PR"  ;
        public const string LANG_Spanish_Dominican_Republic         = "es-DO"  ;
        public const string LANG_Spanish_Uruguay                    = "es-UY"  ;
        public const string LANG_Spanish_Venezuela                  = "es-VE"  ;
        public const string LANG_Basque_Spain                       = "eu-ES"  ;
        public const string LANG_Filipino_Philippines               = "fil-PH" ;
        public const string LANG_French_Canada                      = "fr-CA"  ;
        public const string LANG_French_France                      = "fr-FR"  ;
        public const string LANG_Galician_Spain                     = "gl-ES"  ;
        public const string LANG_Croatian_Croatia                   = "hr-HR"  ;
        public const string LANG_Zulu_South_Africa                  = "zu-ZA"  ;
        public const string LANG_Icelandic_Iceland                  = "is-IS"  ;
        public const string LANG_Italian_Italy                      = "it-IT"  ;
        public const string LANG_Lithuanian_Lithuania               = "lt-LT"  ;
        public const string LANG_Hungarian_Hungary                  = "hu-HU"  ;
        public const string LANG_Dutch_Netherlands                  = "nl-NL"  ;
        public const string LANG_Norwegian_Norway                   = "nb-NO"  ;
        public const string LANG_Polish_Poland                      = "pl-PL"  ;
        public const string LANG_Portuguese_Brazil                  = "pt-BR"  ;
        public const string LANG_Portuguese_Portugal                = "pt-PT"  ;
        public const string LANG_Romanian_Romania                   = "ro-RO"  ;
        public const string LANG_Slovak_Slovakia                    = "sk-SK"  ;
        public const string LANG_Slovenian_Slovenia                 = "sl-SI"  ;
        public const string LANG_Finnish_Finland                    = "fi-FI"  ;
        public const string LANG_Swedish_Sweden                     = "sv-SE"  ;
        public const string LANG_Vietnamese_Vietnam                 = "vi-VN"  ;
        public const string LANG_Turkish_Turkey                     = "tr-TR"  ;
        public const string LANG_Greek_Greece                       = "el-GR"  ;
        public const string LANG_Bulgarian_Bulgaria                 = "bg-BG"  ;
        public const string LANG_Russian_Russia                     = "ru-RU"  ;
        public const string LANG_Serbian_Serbia                     = "sr-RS"  ;
        public const string LANG_Ukrainian_Ukraine                  = "uk-UA"  ;
        public const string LANG_Hebrew_Israel                      = "he-IL"  ;
        public const string LANG_Arabic_Israel                      = "ar-IL"  ;
        public const string LANG_Arabic_Jordan                      = "ar-JO"  ;
        public const string LANG_Arabic_United_Arab_Emirates        = "ar-AE"  ;
        public const string LANG_Arabic_Bahrain                     = "ar-BH"  ;
        public const string LANG_Arabic_Algeria                     = "ar-DZ"  ;
        public const string LANG_Arabic_Saudi_Arabia                = "ar-SA"  ;
        public const string LANG_Arabic_Iraq                        = "ar-IQ"  ;
        public const string LANG_Arabic_Kuwait                      = "ar-KW"  ;
        public const string LANG_Arabic_Morocco                     = "ar-MA"  ;
        public const string LANG_Arabic_Tunisia                     = "ar-TN"  ;
        public const string LANG_Arabic_Oman                        = "ar-OM"  ;
        public const string LANG_Arabic_State_of_Palestine          = "ar-PS"  ;
        public const string LANG_Arabic_Qatar                       = "ar-QA"  ;
        public const string LANG_Arabic_Lebanon                     = "ar-LB"  ;
        public const string LANG_Arabic_Egypt                       = "ar-EG"  ;
        public const string LANG_Persian_Iran                       = "fa-IR"  ;
        public const string LANG_Hindi_India                        = "hi-IN"  ;
        public const string LANG_Thai_Thailand                      = "th-TH"  ;
        public const string LANG_Korean_South_Korea                 = "ko-KR"  ;
        public const string LANG_Chinese_Traditional_Taiwan         = "cmn-Hant-TW"  ;
        public const string LANG_Chinese_Traditional_HongKong       = "yue-Hant-HK"  ;
        public const string LANG_Japanese_Japan                     = "ja-JP"  ;
        public const string LANG_Chinese_Simplified_HongKong        = "cmn-Hans-HK"  ;
        public const string LANG_Chinese_Simplified_China           = "cmn-Hans-CN"  ;
    }
    #endregion

    #region Baidu Audio Lang
    /// <summary>
    /// Language code constants for the Lang argument with the Baidu recognizer.
    /// </summary>
    public class BaiduAudioLang
    {
        public const string LANG_Chinese_Simplified                 = "zh";
        public const string LANG_English                            = "en";
        public const string LANG_CANTONESE                          = "ct";
    }
    #endregion

    #region Baidu Speech Key
    /// <summary>
    /// One Baidu credential pair; ConvertAudioToText treats a pair with either string empty as no
    /// key.
    /// </summary>
    public class BaiduSpeechKey
    {
        public string APIKey;
        public string SecretKey;

        public BaiduSpeechKey(string mApiKey, string mSecretKey)
        {
            APIKey = mApiKey;
            SecretKey = mSecretKey;
        }
    }
    #endregion

    public class WelsaRexObject
    {
        #region Var
        /// <summary>
        /// Static, so every instance draws from the same lists. The setters store the caller's list
        /// reference itself, so later changes the caller makes to that list show up here.
        /// </summary>
        private static List<string> GoogleAPIKeyList = null;
        private static List<BaiduSpeechKey> BaiduAPIKeyList = null; 

        //Message Handle
        private ResponseMsgDelegate ResponseMsgHandler = null;
        private ErrorMsgDelegate    ErrorMsgHandler = null;
        /// <summary>
        /// Created on the first ConvertAudioToText call and reused; it is null before that and
        /// again after UnInit.
        /// </summary>
        private BackgroundWorker    ConvertWorker = null;

        /// <summary>
        /// Set only while the worker is sending a piece to that recognizer, so
        /// AbortConvertAudioToText can reach it from another thread.
        /// </summary>
        private GoogleFreeAudioToText TransObj = null;
        private BaiduAudioToText      TransObj_Baidu = null;

        /// <summary>
        /// Static flags shared by all instances and read on the worker thread through GetIsAbort
        /// and GetIsPause; ConvertAudioToText clears both before each run.
        /// </summary>
        private static bool IsAbortConvert = false;
        private static bool IsPauseConvert = false;
        #endregion

        #region Get/Set API Key

        /// <summary>
        /// Replaces the shared list for all instances; null or an empty list makes GetGoogleAPIKey
        /// return null.
        /// </summary>
        public static void SetGoogleAPIKeyList(List<string> lists)
        {
            GoogleAPIKeyList = lists;
            return;
        }

        /// <summary>
        /// Picks a key uniformly at random, or returns null when no list was set or it is empty.
        /// Next(0, Count) yields 0 to Count-1, for example 0, 1 or 2 for three keys; the catch
        /// returns null if the index no longer fits, such as after the list shrank.
        /// </summary>
        public static string GetGoogleAPIKey()
        {
            Random rnd = new Random();
            if (GoogleAPIKeyList == null)
                return null;

            if (GoogleAPIKeyList.Count < 1)
                return null;
            int rndIndex = rnd.Next(0, GoogleAPIKeyList.Count);

            try
            {
                return GoogleAPIKeyList[rndIndex];
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void SetBaiduAPIKeyList(List<BaiduSpeechKey> lists)
        {
            BaiduAPIKeyList = lists;
            return;
        }


        /// <summary>
        /// Same random pick as GetGoogleAPIKey, over the Baidu pairs; the chosen pair may still
        /// hold empty strings, which ConvertAudioToText checks.
        /// </summary>
        public static BaiduSpeechKey GetBaiduAPIKey()
        {
            Random rnd = new Random();
            if (BaiduAPIKeyList == null)
                return null;

            if (BaiduAPIKeyList.Count < 1)
                return null;
            int rndIndex = rnd.Next(0, BaiduAPIKeyList.Count);

            try
            {
                return BaiduAPIKeyList[rndIndex];
            }
            catch (Exception)
            {
                return null;
            }
        }


        #endregion

        #region Set Work Directory and Params
        /// <summary>
        /// Stores the folder in UseFFMPEG; ClearWorkingDirectoryFiles later deletes from whatever
        /// UseFFMPEG.GetTmpWorkDirectory returns.
        /// </summary>
        public static void SetTmpWorkDirectory(string TmpFolder)
        {
            UseFFMPEG.SetTmpWorkDirectory(TmpFolder);
        }

        public static void SetffMpegFolderPath(string FolderPath)
        {
           UseFFMPEG.SetffMpegFolderPath(FolderPath);
        }

        public static void SetGoogleServerUrl(string Url)
        {
            GoogleFreeAudioToText.SetServerUrl(Url);
        }

        public static void SetBaiduServerUrl(string TokenUrl, string ServerUrl)
        {
            BaiduAudioToText.SetServerUrl(TokenUrl, ServerUrl);
        }

        /// <summary>
        /// Deletes files directly in the work folder, not in its subfolders. The first failure,
        /// such as a missing folder or a locked file, ends the loop and is ignored, so any files
        /// after it remain.
        /// </summary>
        public static void ClearWorkingDirectoryFiles()
        {
            try
            {
                DirectoryInfo TempInfo = new DirectoryInfo(UseFFMPEG.GetTmpWorkDirectory());
                foreach (FileInfo NowFile in TempInfo.GetFiles())
                    NowFile.Delete();
            }
            catch (Exception)
            {
                
            }
        }

        #endregion

        #region Init 
        /// <summary>
        /// Turns on file tracing and stores the two handlers, which the worker event handlers check
        /// for null before each call.
        /// </summary>
        public void Init(ResponseMsgDelegate ResponseHandle, ErrorMsgDelegate ErrorHandle, bool IsDebugOn = false)
        {

            MyTracer.DebugOn();

            this.ResponseMsgHandler = ResponseHandle;
            this.ErrorMsgHandler = ErrorHandle;
        }
        #endregion

        #region UnInit
        /// <summary>
        /// The handlers are cleared first, so anything the worker still posts is dropped by the
        /// null checks in ConvertWorker_ProgressChanged. Setting ConvertWorker to null also makes
        /// each guarded ReportProgress call in the worker and callbacks skip.
        /// </summary>
        public void UnInit()
        {
            //Clear Handler
            ResponseMsgHandler = null;
            ErrorMsgHandler = null;

            //Release Backround Worker
            if (ConvertWorker != null)
            {
                ConvertWorker.CancelAsync();
                ConvertWorker.Dispose();
                ConvertWorker = null;
            }
        }
        #endregion

        #region Abort Control

        public static bool GetIsAbort()
        {
            return IsAbortConvert;
        }

        /// <summary>
        /// Sets the shared flag, then asks the recognizer in use to abort so the piece in flight
        /// can end early; the worker sees the flag at its next check and raises the Abort error.
        /// </summary>
        public void AbortConvertAudioToText()
        {
            IsAbortConvert = true;
            // The worker may set either field to null at any moment, so each is read once.
            GoogleFreeAudioToText Google = TransObj;
            if (Google != null)
                Google.Abort();
            BaiduAudioToText Baidu = TransObj_Baidu;
            if (Baidu != null)
                Baidu.Abort();
        }
        #endregion

        #region Pause Control
        public static bool GetIsPause()
        {
            return IsPauseConvert;
        }

        /// <summary>
        /// Pause takes effect only between pieces: the worker finishes the current piece, then
        /// waits in one-second steps until the flag clears or abort is set.
        /// </summary>
        public void PauseConvertAudioToText(bool IsPause)
        {
            IsPauseConvert = IsPause;
        }

        #endregion

        #region Convert Audio to Text
        /// <summary>
        /// Returns without starting anything in four cases: no usable key for the chosen service, a
        /// type other than GoogleSDK or BaiduSDK, a job still running, or CuttedSecond below 1
        /// while ffmpeg cutting is on. Success means only that the worker started; results and
        /// errors arrive later through the handlers.
        /// </summary>
        public APIRetCode ConvertAudioToText(string AudioFilePath, string Lang, int OnlineSTTType, int CuttedSecond, bool UseffMpegToConvertAudioFile=true)
        {
            if (OnlineSTTType == ConvertWorkerParameter.GoogleSDK)
            {
                // The key is drawn only to show that one is available; it is not passed on to the
                // worker.
                string APIKey = GetGoogleAPIKey();
                if (APIKey == null || APIKey.Length == 0)
                    return APIRetCode.GoogleKeyListError;
            }
            else if (OnlineSTTType == ConvertWorkerParameter.BaiduSDK)
            {
                BaiduSpeechKey TmpBaiduKey = GetBaiduAPIKey();
                if (TmpBaiduKey == null)
                    return APIRetCode.BaiduKeyListError;
                if (TmpBaiduKey.APIKey.Length == 0|| TmpBaiduKey.SecretKey.Length==0)
                    return APIRetCode.BaiduKeyListError;

            }
            else 
                return APIRetCode.ParameterError;


            // The three event handlers are attached only when the worker is created, so a reused
            // worker never gets them twice.
            if (ConvertWorker == null)
            {
                ConvertWorker = new BackgroundWorker();
                ConvertWorker.WorkerSupportsCancellation = true;
                ConvertWorker.WorkerReportsProgress = true;
                ConvertWorker.DoWork += new DoWorkEventHandler(ConvertWorker_DoWork);
                ConvertWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ConvertWorker_RunWorkerCompleted);
                ConvertWorker.ProgressChanged += new ProgressChangedEventHandler(ConvertWorker_ProgressChanged);
            }

            //Check Busy
            if (ConvertWorker.IsBusy == true)
            {
                // Only one job per instance can run at a time; the running job is left untouched.
                return APIRetCode.IsBusy;
            }

            //Parameter check

            if (CuttedSecond < 1 && UseffMpegToConvertAudioFile == true)
            {
                // CuttedSecond is used only by the cutting step, so any value is allowed when the
                // file is sent whole.
                return APIRetCode.ParameterError;
            }
            // Both flags are static, so clearing them here also clears an abort or pause set
            // through another instance.
            IsAbortConvert = false;
            IsPauseConvert = false;

            ConvertWorkerParameter Para_Struct = new ConvertWorkerParameter();
            Para_Struct.AudioFilePath = AudioFilePath;
            Para_Struct.Lang = Lang;
            Para_Struct.OnlineSTTType = OnlineSTTType;
            Para_Struct.CuttedSecond = CuttedSecond;
            Para_Struct.UseffMpegToConvertAudioFile = UseffMpegToConvertAudioFile;

            // The parameter object reaches DoWork as e.Argument, and DoWork runs on a thread-pool
            // thread.
            ConvertWorker.RunWorkerAsync(Para_Struct); 
            return APIRetCode.Success;
        }


   

        /// <summary>
        /// Runs on the starting thread when that thread has a synchronization context, such as a UI
        /// thread. The percent argument is always 0 in this class; real progress is in
        /// WorkerChanged.WorkProgress. Message types other than these five are ignored.
        /// </summary>
        private void ConvertWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            WorkerChanged MsgObj = (WorkerChanged)e.UserState;


            switch (MsgObj.mMessageType)
            {
                case MessageType.ErrorType:
                    if (ErrorMsgHandler != null)
                    {
                        ErrorResponse Msg = new ErrorResponse();
                        Msg.mErrorType = MsgObj.mErrorType;
                        Msg.ErrorCode = MsgObj.ErrorCode;
                        Msg.ErrorString = MsgObj.ErrorMSG;
                        Msg.ErrorKey = MsgObj.ErrorKey;
                        // The sender is always null, and the recognizer's GUID is not forwarded.
                        ErrorMsgHandler(null, Msg);  //Return Progress Data
                    }
                    break;

                // Sent after each piece. ResponsePercentage is pieces done over the total, so 2 of
                // 4 gives 0.5.
                case MessageType.ProgressType_AudioConvert:
                    if (ResponseMsgHandler != null)
                    {
                        ResponseData Msg = new ResponseData();
                        Msg.mResponseType = ResponseType.ConvertAudioProgress;
                        Msg.AudioFile = MsgObj.WorkFilePath;
                        Msg.ResponsePercentage = MsgObj.WorkProgress;
                        ResponseMsgHandler(null, Msg);  //Return Progress Data
                    }
                    break;

                // No call in this class posts this type or ProgressType_AudioInfo. Of the code
                // shown, only the cutting step receives ConvertWorker and could post them.
                case MessageType.ProgressType_AudioHandle:
                    if (ResponseMsgHandler != null)
                    {
                        ResponseData Msg = new ResponseData();
                        Msg.mResponseType = ResponseType.HandleAudioProgress;
                        Msg.ResponsePercentage = MsgObj.WorkProgress;
                        ResponseMsgHandler(null, Msg);  //Return Progress Data
                    }
                    break;

                // Carries one recognizer result as passed to ResponseMsgHandle, together with that
                // piece's file path.
                case MessageType.ResponseType:
                    if (ResponseMsgHandler != null)
                    {
                        ResponseData Msg = new ResponseData();
                        Msg.mResponseType = ResponseType.Message;
                        Msg.ResponseMessage = MsgObj.ResponseMSG;
                        Msg.AudioFile = MsgObj.WorkFilePath;
                        ResponseMsgHandler(null, Msg);  //Return Progress Data
                    }
                    break;
                case MessageType.ProgressType_AudioInfo:
                    if (ResponseMsgHandler != null)
                    {
                        ResponseData Msg = new ResponseData();
                        Msg.mResponseType = ResponseType.AudioInfo;
                        Msg.AudioInfo = MsgObj.AudioDuration;
                        ResponseMsgHandler(null, Msg);  //Return Progress Data
                    }
                    break;

            }      
        }


        /// <summary>
        /// Runs after DoWork returns. A run that ended by error, abort or an early stop has
        /// NotReturnComplete set, so the handler gets the error message but no Complete.
        /// </summary>
        private void ConvertWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // DoWork assigns e.Result before its try block and catches every exception, so a
            // result object is always present here.
            ConvertWorkerResult Result = (ConvertWorkerResult)e.Result;
            if (Result.NotReturnComplete == true)
            {
                return;
            }

            if (ResponseMsgHandler != null)
            {
                ResponseData Msg = new ResponseData();
                Msg.mResponseType = ResponseType.Complete;
                Msg.AudioFiles = Result.AudioFiles;
                ResponseMsgHandler(null, Msg);
            }
        }

        private class ConvertWorkerResult
        {
            public bool    NotReturnComplete = false;
            public List<string> AudioFiles;
        }

        /// <summary>
        /// For each piece this creates a new recognizer and starts it with callbacks into
        /// ResponseMsgHandle and ErrorMsgHandle. It polls IsFinished every half second, releases
        /// the recognizer, and then honours pause and abort. An EvdaNia becomes a SollaNoError
        /// message carrying its code, any other exception becomes a SystemError, and both set
        /// NotReturnComplete.
        /// </summary>
        private void ConvertWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            ConvertWorkerResult Result = new ConvertWorkerResult();
            Result.NotReturnComplete = false;
            e.Result = Result;

            try
            {
                ConvertWorkerParameter Params = (ConvertWorkerParameter)e.Argument;
                string AudioFilePath    = Params.AudioFilePath;
                string Lang             = Params.Lang;
                int STTType             = Params.OnlineSTTType;
                int CuttedSecond        = Params.CuttedSecond;
                bool UseffMpeg          = Params.UseffMpegToConvertAudioFile;

                MyTracer.WriteLine("Start Do Work");
                MyTracer.WriteLine(AudioFilePath + "," + Lang + "," + STTType + "," + CuttedSecond);

                // Catches an abort requested between the start call and the beginning of this
                // thread, before any cutting.
                if (GetIsAbort() == true)
                {
                    throw new EvdaNia("PP_Abort", SollanoErrorCode.Abort);
                }


                //Convert, Fix audio file
                //Return file name list
                //For google , cutted 

                List<string> AudioFiles;
                // With ffmpeg on, both services get identical cutting settings: CuttedSecond plus
                // Outputwav, AutoAdjustVolume, BitResolution16, Channel1 and SampleRate16000. With
                // it off, the original file goes out as a single piece.
                if (UseffMpeg == true)
                {
                    MyTracer.WriteLine("CutAudioToAudios...");
                    switch (STTType)
                    {
                        case (ConvertWorkerParameter.GoogleSDK):
                            AudioFiles = UseFFMPEG.CutAudioToAudios(ConvertWorker,AudioFilePath, CuttedSecond, UseFFMPEG.Outputwav, UseFFMPEG.AutoAdjustVolume, UseFFMPEG.BitResolution16, UseFFMPEG.Channel1, UseFFMPEG.SampleRate16000);
                            break;
                        case ConvertWorkerParameter.BaiduSDK:
                            AudioFiles = UseFFMPEG.CutAudioToAudios(ConvertWorker, AudioFilePath, CuttedSecond, UseFFMPEG.Outputwav, UseFFMPEG.AutoAdjustVolume, UseFFMPEG.BitResolution16, UseFFMPEG.Channel1, UseFFMPEG.SampleRate16000);
                            break;
                        default:
                            throw new EvdaNia("Invalid STT Type", SollanoErrorCode.Invalid_SpeechSDK_Parameter);
                    }
                    MyTracer.WriteLine("End CutAudioToAudios...");
                }
                else
                {
                    AudioFiles = new List<string>() { AudioFilePath };
                }

                // Stored before recognition. An abort after this point still leaves the list in
                // Result, but Complete is not sent.
                Result.AudioFiles = AudioFiles;

                if (GetIsAbort() == true)
                {
                    throw new EvdaNia("PP_Abort", SollanoErrorCode.Abort);
                }

                // DelayMAX is passed by ref to every recognizer call across all pieces, so a
                // change one call makes carries over to the next piece.
                int DelayMAX = 300 * 1000;  //300sec
                bool IsConvertErrorExitBool = false;
                for (int i=0; i < AudioFiles.Count;i++)
                {
                    string tmpfile = AudioFiles[i];
                    // A new GUID for each piece is passed as the transaction id. It comes back as
                    // the GUID argument of the callbacks, which do not use it.
                    Guid id = Guid.NewGuid();    //TransactionID

                    switch (STTType)
                    {
                        case (ConvertWorkerParameter.GoogleSDK):
                        {
                            // A new recognizer for each piece, kept in TransObj only while in use
                            // so AbortConvertAudioToText can reach it.
                            TransObj = new GoogleFreeAudioToText();
                            TransObj.Init();

                            //All call back to this
                            IsConvertErrorExitBool = TransObj.ConvertAudioToText(id.ToString(), tmpfile, Lang, new InnerResponseMsgDelegate(ResponseMsgHandle), new ErrorMsgDelegate(ErrorMsgHandle), ref DelayMAX);

                            //Wait Start Convert ,then Call GetResult,We will use busy check instead it
                            while (TransObj.IsFinished() == false)
                                Thread.Sleep(500);

                            // UnInit runs only after IsFinished returns true. Clearing the field
                            // afterwards means a later abort does not reach a released recognizer.
                            TransObj.UnInit();
                            TransObj = null;
                        }
                        break;
                        case (ConvertWorkerParameter.BaiduSDK):
                        {
                            // Same sequence as the Google case, with the recognizer held in
                            // TransObj_Baidu.
                            TransObj_Baidu = new BaiduAudioToText();
                            TransObj_Baidu.Init();

                            //All call back to this
                            IsConvertErrorExitBool = TransObj_Baidu.ConvertAudioToText(id.ToString(), tmpfile, Lang, new InnerResponseMsgDelegate(ResponseMsgHandle), new ErrorMsgDelegate(ErrorMsgHandle), ref DelayMAX);

                            //Wait Start Convert ,then Call GetResult,We will use busy check instead it
                            while (TransObj_Baidu.IsFinished() == false)
                                Thread.Sleep(500);

                            TransObj_Baidu.UnInit();
                            TransObj_Baidu = null;
                        }
                        break;
                        default:
                            throw new EvdaNia("Invalid STT Type", SollanoErrorCode.Invalid_SpeechSDK_Parameter);
                    }

                    //Wait while paused
                    while (GetIsPause() == true)
                    {
                        // Abort is checked inside the wait, so an abort during a pause ends the
                        // run instead of waiting for the pause to clear.
                        if (GetIsAbort() == true)
                        {
                            throw new EvdaNia("PP_Abort", SollanoErrorCode.Abort);
                        }
                        Thread.Sleep(1000);
                    }

                    if (GetIsAbort() == true)
                    {
                        throw new EvdaNia("PP_Abort", SollanoErrorCode.Abort);
                    }

                    // A true return from the recognizer stops the loop. The remaining pieces are
                    // skipped and, because NotReturnComplete is set, no Complete is sent.
                    if (IsConvertErrorExitBool)
                    {
                        Result.NotReturnComplete = true; //Error Early exit
                        e.Result = Result;
                        break;
                    }

                    //Conver(Cut) Progress
                    if ((ConvertWorker != null) && !IsConvertErrorExitBool)
                    {
                        WorkerChanged MsgObj = new WorkerChanged();
                        MsgObj.mMessageType = MessageType.ProgressType_AudioConvert;
                        // Counts finished pieces. With 4 pieces it is 1/4 = 0.25 after the first
                        // (i = 0) and 1.0 after the last. The cast to double prevents integer
                        // division.
                        MsgObj.WorkProgress = (double)(i+1) / AudioFiles.Count;
                        MsgObj.WorkFilePath = tmpfile;
                        ConvertWorker.ReportProgress(0, MsgObj);
                    }

                    // A five-second wait between pieces, skipped after the last, so four pieces
                    // add fifteen seconds; it applies to both services.
                    if (i != AudioFiles.Count - 1)  //Not Last File, Not to send Request Too Fast to google
                    {
                         Thread.Sleep(5000);
                    }

                }//for (int i=0; i < AudioFiles.Count;i++)


            }//try
            catch (EvdaNia Ex)
            {
                // Covers abort and invalid type. The message carries the EvdaNia code as an int
                // and its message, with no ErrorKey.
                Result.NotReturnComplete = true;
                e.Result = Result;

                if (ConvertWorker != null)
                {
                    WorkerChanged MsgObj = new WorkerChanged();
                    MsgObj.mMessageType = MessageType.ErrorType;
                    MsgObj.mErrorType = ErrorType.SollaNoError;
                    MsgObj.ErrorCode = (int)Ex.ErrorCode;
                    MsgObj.ErrorMSG = Ex.ErrorMsg;

                    ConvertWorker.ReportProgress(0, MsgObj);
                }

                return;
            }
            catch (Exception Ex)
            {
                // Unexpected exceptions also go to the log file when tracing is on.
                MyTracer.WriteLine("Get Exception Message : " + Ex.Message);
                MyTracer.WriteLine("Get Exception StackTrace : " + Ex.StackTrace);
                MyTracer.WriteLine("Get Exception Source : " + Ex.Source);

                Result.NotReturnComplete = true;
                e.Result = Result;

                if (ConvertWorker != null)
                {
                    WorkerChanged MsgObj = new WorkerChanged();
                    MsgObj.mMessageType = MessageType.ErrorType;
                    MsgObj.mErrorType = ErrorType.SystemError;
                    MsgObj.ErrorMSG = Ex.Message;

                    // A Win32Exception, either thrown directly or one level down as the inner
                    // exception, supplies its native code. Otherwise the code is -1 and the stack
                    // trace is appended to the message after a newline.
                    Win32Exception Ex_Win32 = Ex as Win32Exception;
                    if (Ex_Win32 == null)
                        Ex_Win32 = Ex.InnerException as Win32Exception;
                    if (Ex_Win32 != null)
                    {
                        MsgObj.ErrorCode = Ex_Win32.NativeErrorCode;
                    }
                    else
                    {
                        MsgObj.ErrorCode = -1;
                        MsgObj.ErrorMSG += '\n' + Ex.StackTrace ;
                    }

                    ConvertWorker.ReportProgress(0, MsgObj);
                }

                return;
            }
        }

        //Call back function for speech sdk  to Backgroundworker report progress
        private void ResponseMsgHandle(string GUID, string ResponseMessage, string AudioFilePath)
        {
            // Called by the recognizer on whatever thread it uses; ReportProgress hands the
            // message to ConvertWorker_ProgressChanged. The null check skips reporting after
            // UnInit.
            if (ConvertWorker != null)
            {
                WorkerChanged MsgObj = new WorkerChanged();
                MsgObj.mMessageType = MessageType.ResponseType;
                MsgObj.ResponseMSG = ResponseMessage;
                MsgObj.WorkFilePath = AudioFilePath;
                ConvertWorker.ReportProgress(0, MsgObj);
            } 
        }

        //Call back function for Speech sdk 's error response
        private void ErrorMsgHandle(string GUID, ErrorResponse ErrorPara)
        {
            // Copies every field of the recognizer's ErrorResponse, so its type, code and key
            // reach the error handler unchanged.
            if (ConvertWorker != null)
            {
                WorkerChanged MsgObj = new WorkerChanged();
                MsgObj.mMessageType = MessageType.ErrorType;
                MsgObj.ErrorMSG = ErrorPara.ErrorString;
                MsgObj.mErrorType = ErrorPara.mErrorType;
                MsgObj.ErrorCode = ErrorPara.ErrorCode;
                MsgObj.ErrorKey = ErrorPara.ErrorKey;

                ConvertWorker.ReportProgress(0, MsgObj);
            }
        }

        #endregion

    }//public class WelsaRexObject
}
