/*
 * Wraps one WMI result row, or a plain dictionary, and converts named properties to typed values.
 * The row constructor copies every property into a case-insensitive dictionary, so lookups ignore
 * name case; the dictionary constructor keeps the caller's dictionary and its comparer. Missing
 * keys and DBNull read as null. String and NullableBoolean pass that null on, while Int64 and
 * UInt64 throw FormatException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;

namespace LanShareAssistant.Infrastructure.Monitoring
{
    public sealed class ManagementRowReader
    {
        private readonly IDictionary<string, object> values;

        public ManagementRowReader(IDictionary<string, object> values)
        {
            if (values == null)
            {
                throw new ArgumentNullException("values");
            }
            this.values = values;
        }

        internal ManagementRowReader(ManagementBaseObject row)
        {
            if (row == null)
            {
                throw new ArgumentNullException("row");
            }
            values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (PropertyData property in row.Properties)
            {
                values[property.Name] = property.Value;
            }
        }

        public string String(string name)
        {
            object value = Value(name);
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Accepts a real bool, any text bool.TryParse takes such as "True" or "false", or the
        /// strings "1" and "0". Anything else, for example "yes", throws FormatException.
        /// </summary>
        public bool? NullableBoolean(string name)
        {
            object value = Value(name);
            if (value == null)
            {
                return null;
            }
            if (value is bool)
            {
                return (bool)value;
            }
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            bool parsed;
            if (bool.TryParse(text, out parsed))
            {
                return parsed;
            }
            if (text == "1")
            {
                return true;
            }
            if (text == "0")
            {
                return false;
            }
            throw new FormatException("字段 " + name + " 不是布尔值。");
        }

        public long Int64(string name)
        {
            object value = RequiredValue(name);
            // A ulong above long.MaxValue throws OverflowException from the checked cast instead
            // of wrapping to a negative number.
            if (value is ulong)
            {
                return checked((long)(ulong)value);
            }
            return Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        public ulong UInt64(string name)
        {
            object value = RequiredValue(name);
            return Convert.ToUInt64(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// True when the key exists with a non-null value; key matching follows the dictionary's
        /// comparer.
        /// </summary>
        public bool Has(string name)
        {
            return values.ContainsKey(name) && values[name] != null;
        }

        private object Value(string name)
        {
            object value;
            // DBNull becomes null, so the typed readers only have one "no value" case to handle.
            if (!values.TryGetValue(name, out value) || value == DBNull.Value)
            {
                return null;
            }
            return value;
        }

        private object RequiredValue(string name)
        {
            object value = Value(name);
            if (value == null)
            {
                throw new FormatException("缺少字段 " + name + "。");
            }
            return value;
        }
    }
}
