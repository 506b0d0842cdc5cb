/*
 * Holds a named set of column values with an Id, and defines sentinel strings that stand for SQL
 * nulls. CheckForNullValue treats null or any of the four sentinels as null.
 * SerializeClassToString builds one string from the Id and the selected key/value pairs.
 */
using System;
using System.Collections.Generic;

namespace DorviLia.Bifrost.SkynetDataAdapter
{
    public class SQLDataModel
    {
        public const string NULL_DATETIME = "_FOUND_NULL_DATETIME_";
        public const string NULL_STRING = "_FOUND_NULL_STRING_";
        public const string NULL_INT = "_FOUND_NULL_INT_";
        public const string NULL_FLOAT = "_FOUND_NULL_FLOAT_";
        /// <summary>
        /// The check compares input's ToString() text to the sentinels, so a plain string holding
        /// the same text also counts as null; any other value, including an empty string, returns
        /// false.
        /// </summary>
        public static bool CheckForNullValue(object input)
        {
            bool b = false;

            if(input == null)
            {
                b = true;
            }
            else
            {
                string s = input.ToString();

                if (s == NULL_STRING || s == NULL_DATETIME || s == NULL_INT || s == NULL_FLOAT)
                {
                    b = true;
                }
                else
                {
                    b = false;
                }
            }

            return b;
        }


        public Dictionary<string, object> Values { get; private set; }
        public string Id = string.Empty;
        public string ModelName = "sqldatamodel";

        public bool AutoId = false;

        /// <summary>
        /// Values starts empty and Id stays empty until a caller sets it.
        /// </summary>
        public SQLDataModel(string modelname)
        {
            Values = new Dictionary<string, object>();
            ModelName = modelname;
        }

        public virtual string SerializeClassToString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.Append(Id);

            foreach (var r in Values)
            {
                // Null check for hash keys

                if (HashKeys == null || HashKeys.Contains(r.Key))
                {
                    sb.Append(r.Key);
                    if (r.Value is DateTime)
                    {
                        // The fixed format and invariant culture make the date text independent of
                        // the machine's culture, down to milliseconds.
                        sb.Append(((DateTime)r.Value).ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        sb.Append(r.Value);
                    }
                }
            }

            return sb.ToString();
        }

        public List<string> HashKeys;

    }
}
