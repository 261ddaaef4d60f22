/*
 * Converts action payloads between objects and their database form. On write,
 * GenerateActionDataSqlParameter serializes the payload to XML according to its ActionCode,
 * optionally zips the XML text, and wraps the result in a SqlParameter. On read,
 * CastDbActionDataToAction and CastDbDataToClass optionally unzip the value and deserialize the
 * XML. Both directions must use the same compression flag, because reading with compression casts
 * the stored value to byte[]. Only the AddToShortlist, AddToSollavanCart, AddToStoreCart,
 * InAppMessageRead and CustomEvent codes are mapped, and any other code throws.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

using APICommon.Common;
using APICommon.InAppMessaging;

namespace APICommon.ActionTracking
{
    public static class ActionTrackingHelper
    {
        /// <summary>
        /// Does deserialization from Xml string and decompression where applicable, depending on action type.
        /// </summary>
        public static object CastDbActionDataToAction(ActionCode actionCode, object data, bool useCompression)
        {
            // With compression on, data must be a byte[], or the cast throws InvalidCastException;
            // the unzipped result is then read through ToString.
            if (useCompression)
            {
                data = CompressionHelper.Unzip((byte[])data);
            }

            // The code chooses the target type, for example AddToStoreCart gives
            // AddToStoreCartData; each case mirrors one in GenerateActionDataSqlParameter, so a
            // new code has to be added to both switches.
            switch (actionCode)
            {
                case ActionCode.AddToShortlist:
                    return SerializerHelper.DeserializeFromXml<DLL_Track>(data.ToString());

                case ActionCode.AddToSollavanCart:
                    return SerializerHelper.DeserializeFromXml<List<DLL_Track>>(data.ToString());

                case ActionCode.AddToStoreCart:
                    return SerializerHelper.DeserializeFromXml<AddToStoreCartData>(data.ToString());

                case ActionCode.InAppMessageRead:
                    return SerializerHelper.DeserializeFromXml<InAppMessage>(data.ToString());

                case ActionCode.CustomEvent:
                    return SerializerHelper.DeserializeFromXml<string>(data.ToString());

                // Every Sync code, like any other unmapped code, ends up here.
                default:
                    throw new Exception("Invalid ActionCode [" + actionCode + "] getting RemoteActions");
            }
        }

        /// <summary>
        /// Generates an SQL parameter for uploading to database, after serialization within Xml where applicable, and compression depending whether compression is enabled.
        /// </summary>
        public static SqlParameter GenerateActionDataSqlParameter(string parameterName, ActionCode actionCode, object actionData, bool useCompression)
        {
            // Each case's cast throws InvalidCastException when the payload doesn't match the
            // code, for example a List<DLL_Track> passed with AddToShortlist.
            switch (actionCode)
            {
                case ActionCode.AddToShortlist:
                    actionData = SerializerHelper.SerializeToXml<DLL_Track>((DLL_Track)actionData);
                    break;

                case ActionCode.AddToSollavanCart:
                    actionData = SerializerHelper.SerializeToXml<List<DLL_Track>>((List<DLL_Track>)actionData);
                    break;

                case ActionCode.AddToStoreCart:
                    actionData = SerializerHelper.SerializeToXml<AddToStoreCartData>((AddToStoreCartData)actionData);
                    break;

                case ActionCode.InAppMessageRead:
                    actionData = SerializerHelper.SerializeToXml<InAppMessage>((InAppMessage)actionData);
                    break;

                case ActionCode.CustomEvent:
                    actionData = SerializerHelper.SerializeToXml<string>((string)actionData);
                    break;

                default:
                    throw new Exception("Invalid ActionCode [" + actionCode + "] while creating action data parameter");
            }

            // Zip receives the XML string, and its result replaces actionData, so the parameter
            // carries the compressed form.
            if (useCompression)
            {
                actionData = CompressionHelper.Zip((string)actionData);
            }

            // SqlParameter infers its database type from the runtime type of the value.
            return new SqlParameter(parameterName, actionData);

        }

        /// <summary>
        /// Generic counterpart with no ActionCode switch: it does the same optional unzip, then
        /// deserializes the XML text to T.
        /// </summary>
        public static T CastDbDataToClass<T>(object data, bool useCompression)
        {
            if (useCompression)
            {
                data = CompressionHelper.Unzip((byte[])data);
            }

            return SerializerHelper.DeserializeFromXml<T>(data.ToString());
        }

        /// <summary>
        /// Callers can pass this as useCompression; the methods here take the flag as a parameter
        /// rather than reading it.
        /// </summary>
        public const bool UseCompressionForActionTrackingData = true;
    }
}
