/*
 * Provides string, JSON and reflection helpers: a case-insensitive substring test, a JSON shape
 * check, a keyed Base64 hash, control-character stripping, and lists of property names, including
 * the subset usable as SQLite columns.
 */
using Newtonsoft.Json.Linq;
using SshNet.Security.Cryptography;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace DalraBex.Mobile.Common
{
    public static class Extensions
    {
        public static bool ContainsCaseInsensitive(this string text, string value)
        {
            // Null text gives false rather than throwing. Matching uses the current culture's case
            // rules.
            return text != null && text.IndexOf(value, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        public static bool IsValidJson(this string input)
        {
            if (!String.IsNullOrWhiteSpace(input))
            {
                input = input.Trim();
                // Only objects and arrays qualify, so bare values such as 42 or true return false
                // without being parsed.
                if ((input.StartsWith("{") && input.EndsWith("}")) || //For object
                    (input.StartsWith("[") && input.EndsWith("]"))) //For array
                {
                    try
                    {
                        // Parsing serves only as a validity test. The token is discarded, and any
                        // parse error means false.
                        Newtonsoft.Json.Linq.JToken.Parse(input);
                        return true;
                    }
                    catch //some exception
                    {
                        return false;
                    }
                }
            }
            return false;
        }

        public static string ToEncryptedString(this string value)
        {
            // Null and empty input are returned unchanged.
            if (String.IsNullOrEmpty(value)) return value;

            using (var algorithm = new HMACSHA256(Encoding.UTF8.GetBytes("<HMAC_KEY>")))
            {
                // HMAC-SHA256 yields 32 bytes, so the result is always a 44-character Base64
                // string. It is one-way, and the same input always gives the same output.
                return Convert.ToBase64String(algorithm.ComputeHash(Encoding.UTF8.GetBytes(value)));
            }
        }

        public static string ToSingleLineString(this string text)
        {
            if (text != null)
            {
                var sb = new StringBuilder(text.Length);
                foreach (var chr in text)
                {
                    switch (chr)
                    {
                        // Line breaks and tabs are deleted rather than replaced by spaces, so
                        // "a\r\nb" becomes "ab".
                        case '\n':
                        case '\r':
                        case '\t':
                            continue;
                    }
                    sb.Append(chr);
                }

                return sb.ToString();
            }

            // Null input gives null.
            return null;
        }

        public static string[] GetPropertyNames<T>() => GetPropertyNames(typeof(T));

        /// <summary>
        /// Covers public properties only, with names in the order Type.GetProperties returns them.
        /// </summary>
        public static string[] GetPropertyNames(this Type type)
        {
            var properties = type.GetProperties();
            if (properties != null && properties.Length > 0)
            {
                string[] names = new string[properties.Length];

                for (int index = 0; index < properties.Length; index++)
                {
                    names[index] = properties[index].Name;
                }

                return names;
            }

            return new string[0];
        }

        public static string[] GetPropertyNamesSql(this Type type)
        {
            var properties = type.GetProperties();
            if (properties != null && properties.Length > 0)
            {
                List<string> list = new List<string>();

                foreach (var p in properties)
                {
                    // Keeps only properties that are both readable and writable and carry no
                    // SQLite Ignore attribute.
                    if (p.CanRead && p.CanWrite)
                    {
                        var ignoreAttribute = p.GetCustomAttribute<IgnoreAttribute>();
                        if (ignoreAttribute == null)
                        {
                            list.Add(p.Name);
                        }
                    }
                } 
                return list.ToArray();
            }

            return new string[0]; 
        }
    }
}
