/*
 * Builds a fresh JavaScriptSerializer on each call, with the JSON length cap raised to
 * int.MaxValue and the nesting depth limit set to 256.
 */
using System.Web.Script.Serialization;

namespace ValdeVik.Client.Services.Forwarding
{
    /// <summary>
    /// 转发端点 JSON 序列化器的统一入口。
    /// </summary>
    internal static class ForwardJson
    {
        public static JavaScriptSerializer Create()
        {
            return new JavaScriptSerializer
            {
                MaxJsonLength = int.MaxValue,
                RecursionLimit = 256
            };
        }
    }
}
