/*
 * Extension methods turn objects into bytes with BinaryFormatter, or into Base64-encoded UTF-8
 * JSON text, and back again. Each method catches every exception and returns null or default(T)
 * instead of throwing, so callers must check the result. Bytes from Serialize are read by
 * Deserialize, and text from SerializeJSON by DeserializeJSON; the two formats don't mix.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters;
using System.Diagnostics;
using System.Text;
using System.Runtime.Serialization.Formatters.Binary;
using Newtonsoft.Json;

namespace DalraBex.Mobile.Common
{
    public static class Serialization
    {
        public static byte[] Serialize(this object obj)
        {
            byte[] buffer;
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    var binaryFormatter = new BinaryFormatter();
                    // Writes only the simple assembly name, so reading does not need an exact
                    // assembly version match.
                    binaryFormatter.AssemblyFormat = FormatterAssemblyStyle.Simple;
                    binaryFormatter.Serialize(memoryStream, obj);
                    buffer = memoryStream.ToArray();
                }
            }
            catch (Exception)
            {
                stopwatch.Stop();
                return null;
            }

            stopwatch.Stop();
            return buffer;
        }
        
        public static string SerializeJSON(this object obj)
        {
            byte[] buffer;
            string str;
            
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                // Example: an object with Id = 1 becomes {"Id":1}, whose UTF-8 bytes encode to
                // eyJJZCI6MX0=.
                var json = JsonConvert.SerializeObject(obj);
                buffer = Encoding.UTF8.GetBytes(json);
                str = Convert.ToBase64String(buffer);
            }
            catch (Exception)
            {
                stopwatch.Stop();
                return null;
            }

            stopwatch.Stop();
            return str;
        }
        
        /// <summary>
        /// The cast to object cannot fail, so this returns whatever was stored, or null on failure.
        /// </summary>
        public static object Deserialize(this byte[] data) => Deserialize<object>(data);

        public static T Deserialize<T>(this byte[] data)
        {
            T obj;
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                // A null data array throws here and also ends as default(T).
                using (MemoryStream memoryStream = new MemoryStream(data))
                {
                    var binaryFormatter = new BinaryFormatter();
                    binaryFormatter.AssemblyFormat = FormatterAssemblyStyle.Simple;
                    // A stored value of another type makes the cast throw, which the catch turns
                    // into default(T), e.g. 0 for int.
                    obj = (T)binaryFormatter.Deserialize(memoryStream);
                }
            }
            catch (Exception)
            {
                stopwatch.Stop();
                return default(T);
            }

            stopwatch.Stop();
            return obj;
        }
        
        public static T DeserializeJSON<T>(this string encodedString)
        {
            T obj;
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                // Invalid Base64, or a null string, throws and yields default(T).
                var decodedData = Convert.FromBase64String(encodedString);
                var json = Encoding.UTF8.GetString(decodedData);
                obj = JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception)
            {
                stopwatch.Stop();
                return default(T);
            }

            stopwatch.Stop();
            return obj;
        }
    }
}
