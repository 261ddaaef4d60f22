/*
 * Converts objects to and from files, Base64 strings and XML text, using BinaryFormatter for the
 * binary forms and XmlSerializer for XML, and logs through a log4net logger. The binary pairs are
 * symmetric: Serialize/Deserialize use a file, and SerializeToString/DeserializeFromString use a
 * Base64 string. Failure handling differs by method: file serialization lets exceptions escape,
 * the string and file readers log and return null or default(T), and XML reading logs and
 * rethrows. Before XML is parsed, RemoveInvalidXmlContent strips characters and character
 * references that XmlSerializer would reject.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;
using System.Xml.Serialization;

namespace APICommon.Common
{
    
    public static class SerializerHelper
    {
        public static void Serialize(string filename, object objectToSerialize)
        {
            if (objectToSerialize == null)
            {
                throw new ArgumentNullException("objectToSerialize cannot be null");
            }

            Stream stream = null;
            try
            {
                // FileMode.Create truncates an existing file, so a failed write can leave a
                // partial file; any exception propagates after the finally block closes the
                // stream.
                stream = File.Open(filename, FileMode.Create);
                BinaryFormatter bFormatter = new BinaryFormatter();

                bFormatter.Serialize(stream, objectToSerialize);
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }
        }

        public static string SerializeToString(object objectToSerialize)
        {
            if (objectToSerialize == null)
            {
                throw new ArgumentNullException("objectToSerialize cannot be null");
            }

            try
            {
                MemoryStream stream = new MemoryStream();
                BinaryFormatter bFormatter = new BinaryFormatter();
                bFormatter.Serialize(stream, objectToSerialize);
                stream.Flush();

                // ToArray copies the whole buffer regardless of the stream position, so no rewind
                // is needed before encoding.
                return Convert.ToBase64String(stream.ToArray());
            }
            catch (Exception ex)
            {
                LogWriter.Error("Failed binary serializing [" + APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex) + "]");
            }

            // Only reached when serialization threw, so callers must treat null as failure.
            return null;
        }

        public static T Deserialize<T>(string filename)
        {
            // Stays default(T) if the file is missing or the cast fails, so callers cannot tell a
            // failure from a stored default value.
            T objectToDeserialize = default(T);
            Stream stream = null;
            try
            {
                stream = File.Open(filename, FileMode.Open);

                BinaryFormatter bFormatter = new BinaryFormatter();

                objectToDeserialize = (T)bFormatter.Deserialize(stream);
            }
            catch (Exception ex)
            {
                LogWriter.Error("The application failed to retrieve the inventory - " + ex.Message);
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }

            return objectToDeserialize;
        }

        public static T DeserializeFromString<T>(string stringToDeserialize)
        {
            T objectToDeserialize = default(T);
            try
            {
                // Malformed Base64, including null input, throws here and is logged below, so the
                // method returns default(T).
                MemoryStream stream = new MemoryStream(Convert.FromBase64String(stringToDeserialize));
                BinaryFormatter bFormatter = new BinaryFormatter();

                objectToDeserialize = (T)bFormatter.Deserialize(stream);

            }
            catch (Exception ex)
            {
                LogWriter.Error("Failed binary deserializing [" + APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex) + "]");
            }

            return objectToDeserialize;
        }

        public static string SerializeToXml<T>(T value)
        {
            // A null value is still serialized, which XmlSerializer writes as a nil root element
            // rather than failing.
            if (value != null)
            {
                LogWriter.Debug("Serializing object [" + value.GetType() + "] to XML");
            }
            else
            {
                LogWriter.Warn("Attempt to serialize null object to XML");
            }

            StringWriter stream = new StringWriter();
            // typeof(T) rather than value.GetType() is used, so a derived instance passed as a
            // base T serializes only if XmlSerializer knows the derived type.
            XmlSerializer bFormatter = new XmlSerializer(typeof (T));

            try
            {
                bFormatter.Serialize(stream, value);
                return stream.ToString();
            }
            catch (Exception ex)
            {
                LogWriter.Error("Failed serializing object [" + APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex) + "]");
                return null;
            }
       }

       public static T DeserializeFromXml<T>(string xml)
       {
           // The full XML text is logged at debug level before cleaning.
           LogWriter.Debug("Deserializing XML [" + xml + "] to object [" + typeof(T) + "]");
           
            try
            {
                var objectToDeserialize = default(T);
                XmlSerializer bFormatter = new XmlSerializer(typeof(T));
                // Cleaning runs before parsing; a null xml makes the LINQ call in
                // RemoveInvalidXmlCharacters throw, which is logged and rethrown.
                StringReader stream = new StringReader(RemoveInvalidXmlContent(xml));

                using (XmlReader reader = XmlReader.Create(stream,
                    new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    objectToDeserialize = (T)bFormatter.Deserialize(reader);
                }
                return objectToDeserialize;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Failed deserializing object [" + APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex) + "]");
                // Unlike the other readers, this one rethrows after logging, so callers see the
                // original exception.
                throw;
            }
       }

        private static String RemoveInvalidXmlEntities(String xml)
        {
            // Hex character references for code points 0 to 8, B, C and E to 1F; tab, line feed
            // and carriage return (9, A, D) are left out, so they survive.
            var invalidCharacters = new System.Collections.Generic.List<string>
            {
                "&#x0;",
                "&#x1;",
                "&#x2;",
                "&#x3;",
                "&#x4;",
                "&#x5;",
                "&#x6;",
                "&#x7;",
                "&#x8;",
                "&#xB;",
                "&#xC;",
                "&#xE;",
                "&#xF;",
                "&#x10;",
                "&#x11;",
                "&#x12;",
                "&#x13;",
                "&#x14;",
                "&#x15;",
                "&#x16;",
                "&#x17;",
                "&#x18;",
                "&#x19;",
                "&#x1A;",
                "&#x1B;",
                "&#x1C;",
                "&#x1D;",
                "&#x1E;",
                "&#x1F;"
            };
            var output = xml;
            foreach (var item in invalidCharacters)
            {
                output = output.Replace(item, "");
                // Each reference is also removed in case variants: for "&#x1A;" this line removes
                // "&#X1a;", the next "&#x1a;" and the last "&#X1A;".
                output = output.Replace(item.ToLower().Replace("x", "X"), "");
                output = output.Replace(item.ToLower(), "");
                output = output.Replace(item.ToUpper(), "");
            }
            return output;
        }

        private static string RemoveInvalidXmlCharacters(string text)
        {
            // A character is kept if XML allows it, or if it is a high surrogate followed by a low
            // one, or a low surrogate preceded by a high one; lone surrogates are dropped.
            var validXmlChars = text.Where((ch, i) => XmlConvert.IsXmlChar(ch)
                || (i + 1 < text.Length && XmlConvert.IsXmlSurrogatePair(text[i + 1], ch))
                || (i > 0 && XmlConvert.IsXmlSurrogatePair(ch, text[i - 1]))).ToArray();
            return new string(validXmlChars);
        }

        private static string RemoveInvalidXmlContent(String xml)
        {
            // Raw characters are stripped first, then the reference text, so both literal control
            // characters and their escaped forms are removed.
            return RemoveInvalidXmlEntities(RemoveInvalidXmlCharacters(xml));
        }

        /// <summary>
        /// The logger is named after SerializerHelper, found through reflection on the static
        /// initializer.
        /// </summary>
        private static readonly log4net.ILog LogWriter = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
