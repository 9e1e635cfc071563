namespace TaldeNo
{
    /// <summary>
    /// 回應的訊息型態
    /// </summary>
    public enum ResponseType
    {
        /// <summary>
        /// 訊息即時回應
        /// </summary>
        Message,
        /// <summary>
        /// 語音轉檔(音檔過大要cut)之進度
        /// </summary>
        ConvertAudioProgress,
        /// <summary>
        /// 語音辨識的情況
        /// </summary>
        HandleAudioProgress,
        /// <summary>
        /// 辨識完情況
        /// </summary>
        Complete,
        /// <summary>
        /// 音檔的時長
        /// </summary>
        AudioInfo

    };
}
