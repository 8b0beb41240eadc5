using System;
using System.Text;

namespace MercadoPagoNotifyWPF
{
    /// <summary>
    /// 金额大写转换
    /// </summary>
    /// <remarks>
    /// 实例：
    /// ChineseNumberConverter.Convert(5500);出来是“伍仟伍佰元整”
    /// </remarks>
    public static class ChineseNumberConverter
    {
        private static readonly string[] Units = new string[] { "", "拾", "佰", "仟" };
        private static readonly string[] BigUnits = new string[] { "", "万", "亿" };
        private static readonly string[] Num = new string[] { "零", "壹", "贰", "叁", "肆", "伍", "陆", "柒", "捌", "玖" };

        /// <summary>
        /// The amount is rounded to two decimals. For example, 5500.5 gives "伍仟伍佰元伍角".
        /// </summary>
        public static string Convert(double money)
        {
            string[] strArray = money.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture).Split(new char[] { '.' });
            string intPath = strArray[0];
            string strB = strArray.Length > 1 ? strArray[1] : "00";
            string str = Dump(intPath) + "元";
            if (strB != "00")
            {
                if (strB[0] != '0')
                {
                    // Subtracting 48 turns a digit character into its index in Num.
                    str = str + Num[strB[0] - 48] + "角";
                }
                if (strB[1] != '0')
                {
                    str = str + Num[strB[1] - 48] + "分";
                }
            }
            else
            {
                str += "整";
            }
            // Below one unit, the zero yuan is dropped before the cents, so 0.5 gives "伍角".
            return str.Replace("零元", strB == "00" ? "零元" : "").Replace("零整", "整").Replace("零角", "");
        }

        /// <summary>
        /// 核心部分
        /// </summary>
        /// <param name="input">输入任一长度数字</param>
        /// <returns>返回汉字大写</returns>
        static string Dump(string input)
        {
            if (input == "0")
                return "零";
            var result = "";
            var index = 0;
            for (int i = input.Length - 1, length = 0; i >= 0; i--, length++)
            {
                // BigUnits has three entries, so the integer part must be at most 12 digits.
                if (length == 4)
                {
                    length = 0;
                    ++index;
                }
                var ch = input[i];
                if (ch == '0')   //遇0则加“零”字，但需保证每个位段之间只出现一个。1000 不需要处理 但10000的万位段需要“零”
                {
                    // The lowest digit of a group still writes the group's unit when a higher digit
                    // of the group is nonzero, so 200000 keeps its 万. Otherwise a zero is added only
                    // when a nonzero digit already follows, so 1000 gets none.
                    if (length == 0 && index > 0 && input.Substring(Math.Max(0, i - 3), Math.Min(4, i + 1)).Trim('0').Length > 0)
                        result = BigUnits[index] + result;
                    else if (length > 0 && result.Length > 0 && "零万亿".IndexOf(result[0]) < 0)
                        result = "零" + result;
                }
                else
                {
                    var unit = length == 0 ? BigUnits[index] : Units[length];
                    result = Num[ch - 48] + unit + result;
                }
            }

            // 清除多个连续的零
            while (result.Contains("零零"))
            {
                result = result.Replace("零零", "零");
            }

            // 清除结尾的零
            if (result.EndsWith("零"))
                result = result.Substring(0, result.Length - 1);

            return result;
        }
    }
}
