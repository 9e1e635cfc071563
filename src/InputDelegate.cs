namespace TaldeNo
{
    /// <summary>
    /// 轉成字串後的事件
    /// </summary>
    internal delegate void InnerResponseMsgDelegate(string GUID, string ResponseMessage,string AudioFilePath);
    /// <summary>
    /// 回應的型態(SDK回應)
    /// </summary>
    public delegate void ResponseMsgDelegate(string GUID, ResponseData Response);
    /// <summary>
    /// 發生錯誤
    /// </summary>
    public delegate void ErrorMsgDelegate(string GUID, ErrorResponse ResponsePara);
}
