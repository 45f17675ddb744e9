/*
 * Keeps the one balance string the client displays and raises Changed only when that string
 * actually changes.
 */
using System;

namespace ValdeVik.Client.Services
{
    /// <summary>
    /// 客户端侧余额缓存，这是所有页面上余额显示的唯一来源。
    ///
    /// 单源：余额的**全部**读者都从这里取值并订阅变更，不得自己拿网络。
    /// </summary>
    internal static class BalanceCache
    {
        /// <summary>读不到时的占位值。</summary>
        public const string Placeholder = "—";

        /// <summary>
        /// 值变化时推送最新值；读者订阅即可回显。
        /// </summary>
        public static event Action<string> Changed;

        private static string _value = Placeholder;

        public static string Value
        {
            get { return _value; }
        }

        public static void Set(string value)
        {
            // Null and empty are stored as the placeholder. For example, calling Set with an empty
            // string while the value is already the placeholder changes nothing and raises no
            // event.
            string next = string.IsNullOrEmpty(value) ? Placeholder : value;
            if (string.Equals(next, _value, StringComparison.Ordinal))
            {
                return;   // 值未变化时不通知
            }
            _value = next;
            // The handler is copied first, so an unsubscribe between the null check and the call
            // can't cause a null reference; subscribers run on whatever thread called Set.
            Action<string> handler = Changed;
            if (handler != null)
            {
                handler(next);
            }
        }

        /// <summary>登录失效时：回到占位值，等新登录写入新值。</summary>
        public static void Reset()
        {
            Set(Placeholder);
        }
    }
}
