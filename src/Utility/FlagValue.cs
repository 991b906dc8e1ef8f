using System;

namespace FenviVo.Utility
{
    /// <summary>
    /// 程序處理完回傳，用以紀錄該程式最後有無處理時產生錯誤的旗標變數。
    /// </summary>
    public class FlagValue
    {
        /// <summary>
        /// 最後程式處理狀態標記。
        /// </summary>
        public Boolean ProcessFlag { get; set; }

        /// <summary>
        /// 最後程式處理狀態碼文字敘述。
        /// </summary>
        public String ProcessMessage { get; set; }
    }
}
