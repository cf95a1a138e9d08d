using System;

namespace TelleVex
{
    /// <summary>
    /// 追加リクエスト情報の種別
    /// </summary>
    public enum MiraRiaAdditionalRequestDataType
    {
        /// <summary>
        /// Explicit numbers are used, and None 0 means no additional request data.
        /// </summary>
        None = 0x00,
        TextPlainData = 0x01,

        /// <summary>
        /// 複数のリクエスト項目を指定して、その結果を一度に返させるコード。
        /// 
        /// child-Content-Type: application/miraria
        /// child-Content-Length: 98
        ///
        /// command=GetNodeStatus&amp;pid=Blah-2015/12/11&amp;val2=0x...
        /// body=dummy,dummy,dummy
        /// 
        /// </summary>
        MultipartMixed = 0x02,
    }
}
