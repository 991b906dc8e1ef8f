/*
 * One key and value pair, sent by PostDataToAvailableSite as a form field.
 */
using System;

namespace FenviVo.Utility
{
    public class clsKeyValue
    {
        public String strKey { get; set; }
        public Object objValue { get; set; }
    }
}
