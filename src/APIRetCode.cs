/*
 * Numeric result codes for API calls, with zero meaning success.
 */
namespace TaldeNo
{
    public enum APIRetCode
    {
        Success = 0,
        GoogleKeyListError = 1,
        BaiduKeyListError = 2,
        ParameterError = 3,
        IsBusy = 4,
    }
}
