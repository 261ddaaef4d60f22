/*
 * Base result type for API operations: a success flag, a message and an OperationResponseError
 * code. AsXml renders those three values as a small indented XML document through GenerateXml,
 * which builds it in memory and returns the bytes, and subclasses can override AsXml. The
 * parameterless constructor starts in a failed, not-initialised state, so a response that was
 * never filled in does not read as success.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;

namespace APICommon
{
    public class OperationResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public OperationResponseError ErrorCode { get; set; }

        public OperationResponse()
        {
            Success = false; 
            Message = "Not initialised";
            ErrorCode = OperationResponseError.NotInitialised; 
        }

        public OperationResponse(bool success, string message, OperationResponseError errorCode)
        {
            Success = success;
            Message = message;
            ErrorCode = errorCode;
        }

        public virtual string AsXml()
        {
            // GenerateXml writes through a UTF-8 XmlTextWriter that emits no byte order mark, so
            // GetString returns the XML text alone.
            return System.Text.Encoding.UTF8.GetString(OperationResponse.GenerateXml(this.Success, this.Message, this.ErrorCode));
        }

        public override string ToString()
        {
            return "Success[" + this.Success + "] : Message[" + this.Message + "] : ErrorCode[" + this.ErrorCode + "]";
        }

        /// <summary>
        /// Writes an OperationResponse root with Success, Message and ErrorCode children in that
        /// order; WriteString escapes markup characters in the message, so '&lt;' becomes
        /// '&amp;lt;'.
        /// </summary>
        private static Byte[] GenerateXml(bool success, string message, OperationResponseError errorCode)
        {
            MemoryStream memoryStream = new MemoryStream();
            XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, new UTF8Encoding(false));

            xmlTextWriter.Formatting = System.Xml.Formatting.Indented;
            // Emits the XML declaration, which names the writer's encoding.
            xmlTextWriter.WriteStartDocument();
            xmlTextWriter.WriteStartElement("OperationResponse");

            xmlTextWriter.WriteStartElement("Success");
            // bool.ToString gives "True" or "False", capitalised.
            xmlTextWriter.WriteString(success.ToString());
            xmlTextWriter.WriteEndElement();

            xmlTextWriter.WriteStartElement("Message");
            xmlTextWriter.WriteString(message);
            xmlTextWriter.WriteEndElement();

            xmlTextWriter.WriteStartElement("ErrorCode");
            // Enum ToString writes the member name, or the number for a value with no named
            // member.
            xmlTextWriter.WriteString(errorCode.ToString());
            xmlTextWriter.WriteEndElement();

            xmlTextWriter.WriteEndElement();
            xmlTextWriter.WriteEndDocument();
            // Flush and Close push buffered output into the stream before ToArray reads it;
            // ToArray still works after the MemoryStream is closed.
            xmlTextWriter.Flush();
            xmlTextWriter.Close();

            return memoryStream.ToArray();
        }
    }
}
