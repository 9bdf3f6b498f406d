/*
 * Builds ID strings from the local time to a ten-thousandth of a second (16 digits), an optional
 * tag and a five-digit random suffix. Next(0, 99999) yields 0 to 99998, so 42 becomes "00042"; the
 * lock guards the shared Random.
 */
using System;

namespace FensaZo.Common
{
    /// <summary>
    /// 随机数生成类
    /// </summary>
    public class KeyIDHelper
    {
        public static readonly object obj = new object();
        public static Random random = new Random(Guid.NewGuid().GetHashCode());

        /// <summary>
        /// 生成key
        /// </summary>
        /// <param name="flag"></param>
        /// <returns></returns>
        public static string Generator(string flag = "")
        {
            lock (obj)
            {
                var dateStr = DateTime.Now.ToString("yyMMddHHmmssffff");
                var rand = random.Next(0, 99999).ToString().PadLeft(5, '0');
                return dateStr + flag + rand;
            }
        }
    }
}
