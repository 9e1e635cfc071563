using System;

namespace TaldeNo
{
    /// <summary>
    /// .SollaNo辨識失敗之錯誤代碼
    /// </summary>
    public enum SollanoErrorCode
    {
        Abort = 0,

        /// <summary>
        /// 辨識參數錯誤
        /// </summary>
        Baidu_ParamError = 1,
        /// <summary>
        /// 辨識錯誤
        /// </summary>
        Baidu_RecognizeFailure = 2,
        /// <summary>
        /// 無效之Token
        /// </summary>
        Baidu_VeriFailure = 3,
        /// <summary>
        /// server異常
        /// </summary>
        Baidu_ServerError = 4,
        /// <summary>
        /// 用戶端GPS參數無效
        /// </summary>
        Baidu_GPSError = 5,
        /// <summary>
        /// API QPS超限
        /// </summary>
        Baidu_ExceedReq = 6,
        /// <summary>
        /// 其他錯誤
        /// </summary>
        Baidu_Unknown = 7,
        /// <summary>
        /// 無辨識文字回應
        /// </summary>
        Google_NoAudioText = 8,
        /// <summary>
        /// cut file時，MaxSeconds輸入錯誤
        /// </summary>
        AudioConvert_MaxSecondsError = 9,

        /// <summary>
        /// 聲音檔格式不對，無法轉換
        /// </summary>
        AudioConvert_InvalidAudioFile = 10,
        /// <summary>
        /// SpeechSDK 介面的輸入參數錯誤
        /// </summary>
        Invalid_SpeechSDK_Parameter = 11,
        /// <summary>
        /// FFMpeg不可用
        /// </summary>
        FFMpegNotExist = 12
    }
    /// <summary>
    /// Carries a SollanoErrorCode so callers can tell failure kinds apart without parsing the
    /// message.
    /// </summary>
    public partial class EvdaNia : Exception
    {
        SollanoErrorCode mPPError;
        /// <summary>
        /// Returns the code given to the constructor. Abort is 0, so a default value of this enum
        /// reads as Abort.
        /// </summary>
        public SollanoErrorCode GetPPErrorCode()
        {
            return mPPError;
        }

    }
}
