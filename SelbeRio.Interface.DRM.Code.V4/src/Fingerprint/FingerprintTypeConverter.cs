#if !EDU_NODRM
using SelbeRio.Common.Logging;
using Newtonsoft.Json;
using System;

namespace SelbeRio.Interface.DRM.Code.V4.Fingerprint
{
	[ MustUseEDULogger ]
	public class FingerprintTypeConverter : JsonConverter<FingerprintType>
	{
		public override void WriteJson( JsonWriter writer, FingerprintType value, JsonSerializer serializer )
		{
			writer.WriteValue( value.ToString() );
		}

		public override FingerprintType ReadJson( JsonReader reader, Type objectType, FingerprintType existingValue, bool hasExistingValue, JsonSerializer serializer )
		{
			if ( reader.TokenType == JsonToken.String ) {
				if ( Enum.TryParse( reader.Value?.ToString(), out FingerprintType result ) ) {
					return result;
				}
			}
			throw new JsonSerializationException( $"`{reader.Value}` does not correspond to an existing fingerprint type" );
		}
	}
}
#endif // !EDU_NODRM
