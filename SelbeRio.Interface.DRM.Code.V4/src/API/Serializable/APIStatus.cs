/*
 * Defines the status values the server reports for a subscription or activation, plus a
 * Newtonsoft.Json converter that writes each value as its member name and reads it back only from
 * a matching JSON string.
 */
using ActivationService;
using App.Strings;
using Newtonsoft.Json;
using SelbeRio.Interface.DRM.Code.V4.API.Serializable;
using System;

namespace SelbeRio.Interface.DRM.Code.V4.API.Serializable
{
    /// <summary>
    /// 服务器返回订阅或激活状态
    /// </summary>
    [JsonConverter(typeof(APIStatusJsonConverter))]
    public enum APIStatus
    {
        /// <summary>
        /// 使用中
        /// </summary>
        Active = 0,
        /// <summary>
        /// 过期
        /// </summary>
        Expired = 1,
        /// <summary>
        /// 暂停
        /// </summary>
        Paused = 2,
        /// <summary>
        /// OK and ERROR have no explicit values, so they follow Paused as 3 and 4.
        /// </summary>
        OK,
        ERROR
    }
}

namespace ActivationService
{
    internal class APIStatusJsonConverter : JsonConverter<APIStatus>
    {
        public override void WriteJson(JsonWriter writer, APIStatus value, JsonSerializer serializer)
        {
            writer.WriteValue(value.ToString());
        }

        public override APIStatus ReadJson(JsonReader reader, Type objectType, APIStatus existingValue,
            bool hasExistingValue, JsonSerializer serializer)
        {
            // Only string tokens are parsed, and case-sensitively, so "Expired" reads back while
            // "expired" or a bare number token reaches the exception below.
            if (reader.TokenType == JsonToken.String)
                if (Enum.TryParse(reader.Value?.ToString(), false, out APIStatus status))
                    return status;

            throw new JsonSerializationException(string.Format(StringTable.GetString34(), reader.Value));
        }
    }
}
