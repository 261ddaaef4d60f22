using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace APICommon.Common
{
    /// <summary>
    /// Deep copies of objects, so an edited copy leaves the original untouched.
    /// </summary>
    public static class ObjectCopier
    {
        /// <summary>
        /// Copies through the binary formatter; the type and everything it holds must be
        /// [Serializable]. A null source gives null.
        /// </summary>
        public static T Clone<T>(T source)
        {
            if (!typeof(T).IsSerializable)
            {
                throw new ArgumentException("The type must be serializable.", "source");
            }

            if (ReferenceEquals(source, null))
            {
                return default(T);
            }

            var formatter = new BinaryFormatter();
            using (var stream = new MemoryStream())
            {
                formatter.Serialize(stream, source);
                stream.Seek(0, SeekOrigin.Begin);
                return (T)formatter.Deserialize(stream);
            }
        }

        /// <summary>
        /// Copies through the XML serializer, for types that serialize themselves as XML (such as
        /// SerializableDictionary). A null source gives null.
        /// </summary>
        public static T CloneViaXml<T>(T source)
        {
            if (ReferenceEquals(source, null))
            {
                return default(T);
            }

            return SerializerHelper.DeserializeFromXml<T>(SerializerHelper.SerializeToXml(source));
        }
    }
}
