/*
 * Static helpers that turn raw values into display text: decimals parsed from loose strings,
 * display names read from property attributes via lambdas, byte counts scaled to units, MAC
 * strings split into colon pairs, and timestamps formatted or described as elapsed time. Nothing
 * holds state, so calls can come in any order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace HealthMonitor.Shared.Utils
{
    public class PageHelper
    {
        public static decimal getDecimalValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return 0;
            }
            // Keeps only digits and dots, so "$1,234.50" becomes "1234.50" and a leading minus is
            // dropped; input with no digits or with two dots leaves text that decimal.Parse
            // rejects with a FormatException.
            value = new string(value.Where(c => char.IsDigit(c) || c == '.').ToArray());
            return decimal.Parse(value, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Reads the member path from the expression's printed text rather than its node tree: for
        /// x =&gt; x.Address.City the body prints as "x.Address.City", and dropping the first
        /// segment (the parameter) leaves Address then City.
        /// </summary>
        public static string GetDisplayName<TModel>(Expression<Func<TModel, object>> expression)
        {
            var type = typeof(TModel);
            string memberName = null;
            IEnumerable<string> stack;

            // For value types expression parameter is Convert expression (to cast to Object)
            switch (expression.Body.NodeType)
            {
                // A value-type property is boxed to object, so the body is a Convert node whose
                // operand prints as the plain member path.
                case ExpressionType.Convert:
                case ExpressionType.ConvertChecked:
                    var ue = expression.Body as UnaryExpression;
                    stack = ((ue != null ? ue.Operand : null).ToString()).Split(".".ToCharArray()).Skip(1);
                    break;
                default:
                    stack = (expression.Body.ToString()).Split(".".ToCharArray()).Skip(1);
                    break;
            }
            memberName = stack.Last();

            // Every segment but the last steps into the declared type of that property, so the
            // final lookup happens on the type that owns the member.
            foreach (var frame in stack.Take(stack.Count() - 1))
            {
                type = type.GetProperty(frame).PropertyType;
            }

            var member = type.GetProperty(memberName);
            var attribute = member.GetCustomAttributes(typeof(DisplayNameAttribute), true).SingleOrDefault() as DisplayNameAttribute;

            if (attribute == null)
            {
                // With no attribute on the property itself, looks for the same-named property on
                // the class given by MetadataTypeAttribute and takes its DisplayNameAttribute
                // instead.
                var metadataType = type.GetCustomAttributes(typeof(MetadataTypeAttribute), true).FirstOrDefault() as MetadataTypeAttribute;
                if (metadataType != null)
                {
                    var metadataTypeProperty = metadataType.MetadataClassType.GetProperty(memberName);

                    if (metadataTypeProperty != null)
                    {
                        attribute = metadataTypeProperty.GetCustomAttributes(typeof(DisplayNameAttribute), true).SingleOrDefault() as DisplayNameAttribute;
                    }
                }
            }

            // Neither place had a DisplayNameAttribute, so callers receive an empty string rather
            // than null.
            if (attribute == null)
            {
                return string.Empty;
            }

            return attribute.DisplayName;
        }

        public static double ConvertSize(double bytes, string type)
        {
            try
            {
                // Unit codes must match exactly: "MB" divides by 1024 squared, so 2097152 bytes
                // gives 2; "BY" and any unrecognised code return the byte count unchanged.
                switch (type)
                {
                    case "BY":
                        return bytes;
                    case "KB":
                        return bytes / 1024;
                    case "MB":
                        return bytes / CalculateSquare(1024);
                    case "GB":
                        return bytes / CalculateCube(1024);
                    default:
                        return bytes;
                }
            }
            catch (Exception Msg)
            {
                Console.WriteLine(Msg.Message);
                return 0;
            }
        }

        public static string AutoConvertBytes(double bytes)
        {
            // Anything under 1024 squared bytes is shown in Kb, so 512 bytes prints "0.50 Kb";
            // each later branch moves up one power of 1024, and values from 1024 to the fifth
            // power upward print in Pb.
            if (bytes < 1024 || bytes < PageHelper.CalculatePow(1024, 2))
            {
                return ($"{(bytes / 1024):F2} Kb");
            }
            else if (bytes < PageHelper.CalculatePow(1024, 3))
            {
                return ($"{(bytes / PageHelper.CalculatePow(1024, 2)):F2} Mb");
            }
            else if (bytes < PageHelper.CalculatePow(1024, 4))
            {
                return ($"{(bytes / PageHelper.CalculatePow(1024, 3)):F2} Gb");
            }
            else if (bytes < PageHelper.CalculatePow(1024, 5))
            {
                return ($"{(bytes / PageHelper.CalculatePow(1024, 4)):F2} Tb");
            }
            else
            {
                return ($"{(bytes / PageHelper.CalculatePow(1024, 5)):F2} Pb");
            }
        }

        public static double CalculateSquare(int number)
        {
            return Math.Pow(number, 2);
        }

        public static double CalculateCube(int number)
        {
            return Math.Pow(number, 3);
        }
        public static double CalculatePow(int number, int pow)
        {
            return Math.Pow(number, pow);

        }
        public static string parseMACAddress(string mac)
        {
            string result = "";
            if (!string.IsNullOrEmpty(mac))
            {
                mac = mac.ToUpper();
                // Only a 12-character string is split into six colon-separated pairs, e.g.
                // "a1b2c3d4e5f6" becomes "A1:B2:C3:D4:E5:F6"; any other length, null or empty
                // input gives "".
                if (mac.Length == 12)
                {
                    result= mac.Substring(0, 2) + ":" + mac.Substring(2, 2) + ":" + mac.Substring(4, 2) + ":" + mac.Substring(6, 2) + ":" + mac.Substring(8, 2) + ":" + mac.Substring(10, 2);
                }
            }
            return result;
        }
        public static string parseDateTime(DateTime? dt)
        {
            string result = "";
            if (dt != null)
            {
                result = ((DateTime)dt).ToString("yyyy/MM/dd HH:mm:ss");
            }
            return result;
        }
        public static string parseDateTimeToHourAndMinute(DateTime? dt)
        {
            string result = "";
            if (dt != null)
            {
                result = ((DateTime)dt).ToString("HH:mm");
            }
            return result;
        }
        public static string parseDateTimeIsPast(DateTime? dt)
        {
            string result = "";
            if (dt != null)
            {
                // Elapsed time is measured against local DateTime.Now; the TotalMinutes,
                // TotalHours and TotalDays values are fractional and are printed without rounding.
                DateTime now = DateTime.Now;
                var ts = now.Subtract(((DateTime)dt));
                if (ts.TotalMinutes < 60)
                {
                    result = $"{ts.TotalMinutes} minutes ago";
                }
                else if (ts.TotalHours < 24)
                {
                    result = $"{ts.TotalHours} hours ago";
                }
                else if (ts.TotalDays < 30)
                {
                    result = $"{ts.TotalDays} days ago";
                }
            }
            return result;
        }
    }
}
