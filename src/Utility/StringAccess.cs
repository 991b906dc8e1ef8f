/*
 * String helpers that measure length in encoded bytes instead of characters. Two methods pad a
 * string on the left or right until its byte count reaches a target, and one removes every
 * occurrence of a substring. StringLengthStatistics counts how many characters take each UTF-8
 * byte width, with one BytesPerCharCount per width.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace FenviVo.Utility
{
    ///<summary>
    ///提供輸入的字串與輸出的字串在長度上的細節控制
    ///</summary>
    public class StringAccess
    {
        ///<summary>
        ///測量并填補字串至指定長度
        ///</summary>
        ///<param name="OriginalString">欲測量並處理的字串</param>
        ///<param name="NeededLength">欲填至指定長度</param>
        ///<param name="FitChar">填補用字元，默認為半型空白</param>
        public static String PadLeftFitBytes(String OriginalString, Int32 NeededLength, Char FitChar = ' ')
        {
            String WorkString = OriginalString;
            // Byte count uses Encoding.Default, whose code page depends on the platform; a string
            // already at or past NeededLength is returned unchanged and never cut. Example under
            // UTF-8: ab with NeededLength 5 becomes three spaces then ab; a two-byte fill
            // character can overshoot by one byte.
            while (Encoding.Default.GetByteCount(WorkString) < NeededLength)
            {
                WorkString = FitChar.ToString() + WorkString;
            }
            return WorkString;
        }

        ///<summary>
        ///測量並向右填補字串至指定長度
        ///</summary>
        ///<param name="OriginalString">欲測量並處理的字串</param>
        ///<param name="NeededLength">欲填至指定長度</param>
        ///<param name="FitChar">填補用字元，默認為半型空白</param>
        public static String PadRightFitBytes(String OriginalString, Int32 NeededLength, Char FitChar = ' ')
        {
            String WorkString = OriginalString;
            // Same loop as PadLeftFitBytes, adding the fill character at the end.
            while (Encoding.Default.GetByteCount(WorkString) < NeededLength)
            {
                WorkString += FitChar.ToString();
            }
            return WorkString;
        }

        ///<summary>
        ///刪除字符串中的指定字符
        ///</summary>
        ///<param name="OriginalString">原字串</param>
        ///<param name="RemoveTarget">希望刪除的字串</param>
        public static String RemoveSubstring(String OriginalString, String RemoveTarget)
        {
            // RemoveTarget must not be empty, because String.Replace throws ArgumentException for
            // an empty search string.
            return OriginalString.Replace(RemoveTarget, String.Empty);
        }

        ///<summary>
        ///計算UNICODE字串中中文字與一般英數半型字元的比例
        ///</summary>
        public class StringLengthStatistics
        {
            private UInt64 Chars;
            private List<BytesPerCharCount> DiffBytes;
            /// <summary>
            /// Protected, so instances come only from MeasureString.
            /// </summary>
            protected StringLengthStatistics()
            {
                Chars = 0;
                DiffBytes = new List<BytesPerCharCount>();
            }


            public UInt64 CharCount { get { return Chars; } }
            public System.Collections.ObjectModel.ReadOnlyCollection<BytesPerCharCount> BytesPerCharCounts { get { return DiffBytes.AsReadOnly(); } }

            /// <summary>
            /// Example: a, é and 中 give widths 1, 2 and 3 with one character each; ab中 gives width
            /// 1 twice and width 3 once, listed in the order the widths first appear.
            /// </summary>
            public static StringLengthStatistics MeasureString(ref String InputString)
            {
                StringLengthStatistics Result = new StringLengthStatistics();
                Result.Chars = (UInt64)InputString.Length;
                for (Int32 i = 0; i < InputString.Length; i++)
                {
                    // Substring(i, 1) takes one UTF-16 unit, so a character outside the Basic
                    // Multilingual Plane counts as two characters, each lone surrogate encoding to
                    // the 3-byte replacement sequence.
                    String TestWord = InputString.Substring(i, 1);
                    Byte[] Bytes = System.Text.UTF8Encoding.UTF8.GetBytes(TestWord);
                    Boolean IsFound = false;
                    for (Int32 j = 0; j < Result.DiffBytes.Count && !IsFound; j++)
                    {
                        if (Result.DiffBytes[j].CharBytes == Bytes.Length)
                        {
                            Result.DiffBytes[j].Increase();
                            IsFound = true;
                        }
                    }
                    // A width not seen yet gets its own count.
                    if (!IsFound)
                    {
                        BytesPerCharCount NewWidth = new BytesPerCharCount((UInt32)Bytes.Length);
                        NewWidth.Increase();
                        Result.DiffBytes.Add(NewWidth);
                    }
                }
                return Result;
            }
        }


        ///<summary>
        ///指定字數的底層類別
        ///</summary>
        public class BytesPerCharCount
        {
            private UInt32 BytesPerChar;
            private UInt32 Chars;

            public UInt32 CharBytes { get { return BytesPerChar; } }
            public UInt32 CharCount { get { return Chars; } }

            public BytesPerCharCount(UInt32 SetBytesPerChar)
            {
                BytesPerChar = SetBytesPerChar;
                Chars = 0;
            }

            public void Increase(UInt32 Amount = 1)
            {
                Chars += Amount;
            }

        }
    }
}
