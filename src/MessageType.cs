/*
 * Tags what a background worker report carries: a response, an error, or progress.
 */
namespace TaldeNo
{
    /// <summary>
    /// 背景工作回報的訊息型態
    /// </summary>
    public enum MessageType
    {
        ResponseType = 0,
        ErrorType = 1,
        ProgressType_AudioConvert = 2,
        ProgressType_AudioHandle = 3,
        ProgressType_AudioInfo = 4,
    }
}
