using ActivationService;
using EduSoft.Json;

namespace SelbeRio.Interface.DRM.Code.V4.API.Serializable
{
    [JsonConverter(typeof(APIStatusJsonConverter))]
    public enum APIStatus
    {
        OK,
        ERROR
    }
}
