/*
 * Checks that ConvertAudioToText returns a refusal code for bad requests. The cases are a null or
 * empty Google key list, a null Baidu key list, a Baidu key with an empty API key or secret, an
 * unknown service number and a clip length of zero.
 */
using System.Collections.Generic;
using Xunit;

namespace TaldeNo.Tests
{
    public class ConvertRequestTests
    {
        /// <summary>
        /// The key lists the converter checks are static, so each test sets them before calling.
        /// </summary>
        readonly WelsaRexObject Converter = new WelsaRexObject();

        APIRetCode Convert(int service, int cuttedSecond = 10)
        {
            return Converter.ConvertAudioToText("speech.wav", "en-US", service, cuttedSecond);
        }

        [Fact]
        public void RefusesAMissingOrEmptyKeyList()
        {
            WelsaRexObject.SetGoogleAPIKeyList(null);
            Assert.Equal(APIRetCode.GoogleKeyListError, Convert(ConvertWorkerParameter.GoogleSDK));
            WelsaRexObject.SetGoogleAPIKeyList(new List<string>());
            Assert.Equal(APIRetCode.GoogleKeyListError, Convert(ConvertWorkerParameter.GoogleSDK));

            WelsaRexObject.SetBaiduAPIKeyList(null);
            Assert.Equal(APIRetCode.BaiduKeyListError, Convert(ConvertWorkerParameter.BaiduSDK));
            // An empty API key or an empty secret is refused with the same code as a missing list.
            WelsaRexObject.SetBaiduAPIKeyList(new List<BaiduSpeechKey> { new BaiduSpeechKey("", "secret") });
            Assert.Equal(APIRetCode.BaiduKeyListError, Convert(ConvertWorkerParameter.BaiduSDK));
            WelsaRexObject.SetBaiduAPIKeyList(new List<BaiduSpeechKey> { new BaiduSpeechKey("api", "") });
            Assert.Equal(APIRetCode.BaiduKeyListError, Convert(ConvertWorkerParameter.BaiduSDK));
        }

        [Fact]
        public void RefusesAnUnknownServiceOrAClipLengthBelowOne()
        {
            WelsaRexObject.SetGoogleAPIKeyList(new List<string> { "key" });
            Assert.Equal(APIRetCode.ParameterError, Convert(3));
            // A clip length of 0, below the minimum of one, is refused even with a valid Google
            // key.
            Assert.Equal(APIRetCode.ParameterError, Convert(ConvertWorkerParameter.GoogleSDK, 0));
        }
    }
}
