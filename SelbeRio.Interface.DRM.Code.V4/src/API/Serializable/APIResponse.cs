/*
 * Generic envelope for server replies: a status, an optional message and a typed payload.
 */
using Newtonsoft.Json;
using SelbeRio.Common.Logging;

namespace SelbeRio.Interface.DRM.Code.V4.API.Serializable
{
    [MustUseEDULogger]
    public class APIResponse<T>
    {
        public APIStatus Status;

        public string Message;
        public T Data;
    }
}
