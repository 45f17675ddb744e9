namespace ValdeVik.Client.Services.Forwarding
{
    /// <summary>
    /// /v1/models 的一个目录条目：模型 ID 与是否支持 100 万 token 的标记。
    /// </summary>
    internal sealed class DiscoveryModel
    {
        /// <summary>
        /// Plain settable property; nothing in these files validates or normalises the ID.
        /// </summary>
        public string Id { get; set; }
        public bool Supports1m { get; set; }
    }
}
