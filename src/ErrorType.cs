namespace TaldeNo
{
    /// <summary>
    /// ErrorResponse 之Error 型態
    /// </summary>
    public enum ErrorType
    {
        /// <summary>
        /// 來自 SollaNo
        /// </summary>
        SollaNoError,
        /// <summary>
        /// 系統錯誤
        /// </summary>
        SystemError,
        /// <summary>
        /// 網路錯誤
        /// </summary>
        HttpError,
        /// <summary>
        /// 其他錯誤
        /// </summary>
        WebError,
        UserAuthError,
        APIServerError,
    };

}
