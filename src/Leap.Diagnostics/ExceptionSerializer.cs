/*
 * Turns an exception into NetDataContractSerializer XML text, or returns null when serialization
 * fails.
 */
using System;
using System.Text;
using System.Runtime.Serialization;
using System.IO;

namespace Leap.Diagnostics
{
    internal class ExceptionSerializer
    {
        public static string Serialize(Exception ex)
        {
            MemoryStream ms = new MemoryStream();
            try
            {
                new NetDataContractSerializer().Serialize(ms, ex);
            }
            catch (Exception)
            {
                return null;
            }

            // Only the first Length bytes are decoded, since GetBuffer can return a larger array.
            return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
        }
    }
}
