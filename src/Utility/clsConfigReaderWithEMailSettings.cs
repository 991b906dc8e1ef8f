/*
 * Reads SMTP mail settings from the application's appSettings each time a property is read, so
 * nothing is cached. ServerAddress, EMailFrom and Password return null when their key is missing.
 * Portnumber needs smtpPort to hold a valid integer. enableSSL needs smtpEnableSSL to be present
 * and is true for TRUE in any letter case.
 */
using System.Configuration;

namespace FenviVo.Utility
{
    ///<summary>
    ///讀取設有郵件設定值的組態檔案
    ///</summary>
    public abstract class clsConfigReaderWithEMailSettings
    {
        ///<summary>
        ///SMTP寄信主機伺服器網址
        ///</summary>
        public string ServerAddress
        {
            get
            {
                return ConfigurationManager.AppSettings["smtpAddress"];
            }
        }

        ///<summary>
        ///SMTP寄信主機端口號
        ///</summary>
        public int Portnumber
        {
            get
            {
                return int.Parse(ConfigurationManager.AppSettings["smtpPort"]);
            }
        }

        ///<summary>
        ///指定是否為SSL加密連接的SMTP，true為啟用false為不啟用
        ///</summary>
        public bool enableSSL
        {
            get
            {
                return ConfigurationManager.AppSettings["smtpEnableSSL"].ToUpper() == "TRUE";
            }
        }

        ///<summary>
        ///發信人使用的EMAIL地址
        ///</summary>
        public string EMailFrom
        {
            get
            {
                return ConfigurationManager.AppSettings["smtpEmail"];
            }
        }

        ///<summary>
        ///發信人使用的信箱密碼
        ///</summary>
        public string Password
        {
            get
            {
                return ConfigurationManager.AppSettings["smtpPassword"];
            }
        }

    }

}
