/*
 * Reads and writes JSON config and state files, using JavaScriptSerializer for parsing and a
 * hand-written serializer for output. Readers give an empty result for a missing or blank file and
 * null for an unreadable or wrongly shaped one, so callers can skip a file instead of overwriting
 * it. Every writer goes through WriteTextAtomic, which writes a temporary file beside the target,
 * swaps it in with File.Replace or File.Move, and retries once after a short pause on an
 * IOException. Output is indented two spaces per level, with no trailing commas and non-ASCII text
 * unescaped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ValdeVik.Client.Services.AgentIntegration
{
    // JSON 配置文件读写小工具：
    // - 读取顶层数组、嵌套文档或顶层对象；
    // - 写入时使用 2 空格缩进、无尾随逗号的排版；
    // - 写入用「临时文件 + File.Replace」的原子替换，避免程序崩溃时留下半截文件。
    internal static class ModelsJsonDocument
    {
        /// <summary>
        /// A missing or blank file gives an empty list; a read failure, invalid JSON, or a top
        /// level that ApiResponse.Array does not return as an array gives null. Elements that are
        /// not objects are dropped.
        /// </summary>
        public static List<Dictionary<string, object>> TryRead(string path)
        {
            if (!File.Exists(path))
            {
                return new List<Dictionary<string, object>>();
            }
            string text;
            try { text = File.ReadAllText(path, Encoding.UTF8); }
            catch { return null; }
            if (string.IsNullOrWhiteSpace(text))
            {
                return new List<Dictionary<string, object>>();
            }
            object obj;
            try { obj = new JavaScriptSerializer().DeserializeObject(text); }
            catch { return null; }
            object[] root = ApiResponse.Array(obj);
            if (root == null)
            {
                return null;
            }
            List<Dictionary<string, object>> items = new List<Dictionary<string, object>>(root.Length);
            foreach (object value in root)
            {
                Dictionary<string, object> entry = value as Dictionary<string, object>;
                if (entry != null)
                {
                    items.Add(entry);
                }
            }
            return items;
        }

        /// <summary>
        /// Writes the two-space array layout from SerializePretty; the bool reports success only,
        /// and the failure reason is discarded.
        /// </summary>
        public static bool TryWrite(string path, List<Dictionary<string, object>> entries)
        {
            return WriteTextAtomic(path, SerializePretty(entries));
        }

        /// <summary>
        /// Reads a whole JSON file as T (a state file of this client). A missing, unreadable or
        /// damaged file gives null, which callers read as no saved state.
        /// </summary>
        internal static T ReadJsonFile<T>(string path) where T : class
        {
            try
            {
                return File.Exists(path)
                    ? new JavaScriptSerializer().Deserialize<T>(File.ReadAllText(path, Encoding.UTF8))
                    : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Changes one keyed record of a state file (a JSON object of records), creating the record
        /// when missing, and writes the file back atomically. Callers hold their store's lock.
        /// </summary>
        internal static void UpdateRecord<T>(string path, string key, Action<T> change) where T : class, new()
        {
            // A record stored as JSON null is replaced by a new T as well. The file is written
            // back in the serializer's compact form, not the indented layout used for config
            // files.
            Dictionary<string, T> records = ReadJsonFile<Dictionary<string, T>>(path) ?? new Dictionary<string, T>();
            T record;
            if (!records.TryGetValue(key, out record) || record == null)
            {
                record = new T();
                records[key] = record;
            }
            change(record);
            WriteTextAtomic(path, new JavaScriptSerializer().Serialize(records));
        }

        // 原子写入：先写到同目录的临时文件，再替换目标文件。
        // 失败（磁盘满、权限不足、被占用）返回 false，由上层提示用户，绝不把半截文件留下。
        internal static bool WriteTextAtomic(string path, string json)
        {
            string error;
            return WriteTextAtomic(path, json, out error);
        }

        // 失败时 error 说明失败的原因，成功时为 null。
        private static bool WriteTextAtomic(string path, string json, out string error)
        {
            // Only IOException, such as a sharing violation, gets the second attempt;
            // UnauthorizedAccessException and other errors fail at once.
            Exception failure = TryWriteOnce(path, json);

            if (failure is IOException)
            {
                // 文件刚被读过的瞬间可能短暂占用（杀毒、索引），稍等再试一次。
                Thread.Sleep(80);
                failure = TryWriteOnce(path, json);
            }

            error = failure == null ? null : DescribeWriteFailure(path, failure);
            return failure == null;
        }

        // 单次写入尝试；成功返回 null，失败返回原因。
        private static Exception TryWriteOnce(string path, string json)
        {
            // The temporary name is the target path plus ".tss-tmp", e.g. config.json ->
            // config.json.tss-tmp, so it lands in the same folder and File.Replace stays within
            // one volume.
            string directory = Path.GetDirectoryName(path);
            string temporaryPath = path + ".tss-tmp";

            try
            {
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // A temporary file left by an earlier run is removed first, read-only flag
                // included, so the write below can create it anew.
                TryDelete(temporaryPath);

                // UTF8Encoding(false) writes no byte order mark.
                File.WriteAllText(temporaryPath, json, new UTF8Encoding(false));

                if (File.Exists(path))
                {
                    // The null backup path means File.Replace keeps no copy of the old file. If
                    // Replace throws, the target is overwritten directly with the same text, and
                    // the leftover temporary file is removed afterwards.
                    try { File.Replace(temporaryPath, path, null); }
                    catch
                    {
                        File.WriteAllText(path, json, new UTF8Encoding(false));
                    }
                }
                else
                {
                    // A target that does not exist yet is created by moving the temporary file
                    // into place.
                    File.Move(temporaryPath, path);
                }

                TryDelete(temporaryPath);
                return null;
            }
            catch (Exception ex)
            {
                // Any failure removes the temporary file and hands the exception back for the
                // retry decision and the message.
                TryDelete(temporaryPath);
                return ex;
            }
        }

        // 把写入失败的原因翻译给用户看（不是只给「没找到文件」这种含糊词）。
        private static string DescribeWriteFailure(string path, Exception ex)
        {
            // UnauthorizedAccessException is checked first and split by the file's read-only flag,
            // so a read-only target gets a message telling the user how to clear the flag.
            if (ex is UnauthorizedAccessException)
            {
                if (IsReadOnly(path))
                {
                    return "文件被设为只读，写不进去。请右键该文件 → 属性 → 取消「只读」后重试。路径：" + path;
                }
                return "没有写入权限（可能被安全软件拦截，或当前账户无权修改该目录）。路径：" + path;
            }
            if (ex is IOException)
            {
                return "文件正被其他程序占用或所在磁盘不可写（" + ex.Message + "）。路径：" + path;
            }
            return ex.Message + "。路径：" + path;
        }

        private static bool IsReadOnly(string path)
        {
            try { return (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0; }
            catch { return false; }
        }

        // 删除文件；若带只读属性也强制摘掉再删，否则只读残留文件会让后续写入永久失败。
        private static void TryDelete(string path)
        {
            // All errors are swallowed; a file that cannot be removed only shows up when a later
            // write fails.
            try
            {
                if (!File.Exists(path))
                {
                    return;
                }
                FileAttributes attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReadOnly) != 0)
                {
                    File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
                }
                File.Delete(path);
            }
            catch
            {
            }
        }

        // ---------- 嵌套格式（顶层对象中的 models 数组）----------

        // 嵌套文档：把 models 数组和它之外的顶层键分开，保存时原样带回。
        internal sealed class NestedDocument
        {
            /// <summary>
            /// Object entries of the models array, in file order.
            /// </summary>
            public List<Dictionary<string, object>> Models;
            /// <summary>
            /// Every other top-level key with its value, in the order the parser returned them.
            /// </summary>
            public List<KeyValuePair<string, object>> OtherKeys;
        }

        public static NestedDocument TryReadNested(string path)
        {
            // Same result rules as TryRead: a missing or blank file gives this empty document, and
            // an unreadable or non-object file gives null.
            NestedDocument empty = new NestedDocument
            {
                Models = new List<Dictionary<string, object>>(),
                OtherKeys = new List<KeyValuePair<string, object>>(),
            };
            if (!File.Exists(path))
            {
                return empty;
            }
            string text;
            try { text = File.ReadAllText(path, Encoding.UTF8); }
            catch { return null; }
            if (string.IsNullOrWhiteSpace(text))
            {
                return empty;
            }
            object obj;
            try { obj = new JavaScriptSerializer().DeserializeObject(text); }
            catch { return null; }
            Dictionary<string, object> root = obj as Dictionary<string, object>;
            if (root == null)
            {
                return null;
            }
            NestedDocument document = new NestedDocument
            {
                Models = new List<Dictionary<string, object>>(),
                OtherKeys = new List<KeyValuePair<string, object>>(),
            };
            foreach (KeyValuePair<string, object> pair in root)
            {
                // A models value that is not an array leaves Models empty, and the key is not kept
                // in OtherKeys, so saving writes it back as an empty array.
                if (string.Equals(pair.Key, "models", StringComparison.Ordinal))
                {
                    object[] list = ApiResponse.Array(pair.Value);
                    if (list != null)
                    {
                        foreach (object value in list)
                        {
                            Dictionary<string, object> entry = value as Dictionary<string, object>;
                            if (entry != null)
                            {
                                document.Models.Add(entry);
                            }
                        }
                    }
                    continue;
                }
                document.OtherKeys.Add(pair);
            }
            return document;
        }

        // 写回嵌套文档：models 放首位，其他顶层键跟随其后。
        public static bool TryWriteNested(string path, NestedDocument document)
        {
            // A stray "models" key in OtherKeys is skipped so it cannot replace Models; other
            // repeated keys keep the last value.
            Dictionary<string, object> root = new Dictionary<string, object>();
            root["models"] = document.Models;
            foreach (KeyValuePair<string, object> pair in document.OtherKeys)
            {
                if (string.Equals(pair.Key, "models", StringComparison.Ordinal))
                {
                    continue;
                }
                root[pair.Key] = pair.Value;
            }
            return WriteTextAtomic(path, SerializeValue(root, 0) + "\n");
        }

        // 读取顶层 JSON 对象，保留全部键值和出现顺序（opencode / OpenCode.v2 格式：
        // 在用户自己的对象里原地增删键，不碰其他任何内容）。
        // 返回 null 表示文件存在但不是合法 JSON 对象——调用方应当跳过、不覆盖。
        public static List<KeyValuePair<string, object>> TryReadObjectRoot(string path)
        {
            if (!File.Exists(path))
            {
                return new List<KeyValuePair<string, object>>();
            }
            string text;
            try { text = File.ReadAllText(path, Encoding.UTF8); }
            catch { return null; }
            if (string.IsNullOrWhiteSpace(text))
            {
                return new List<KeyValuePair<string, object>>();
            }
            object obj;
            try { obj = new JavaScriptSerializer().DeserializeObject(text); }
            catch { return null; }
            Dictionary<string, object> root = obj as Dictionary<string, object>;
            if (root == null)
            {
                return null;
            }
            // Copying the parsed dictionary into a list keeps keys in the order it enumerates them
            // and lets callers insert, replace and remove keys by position.
            return new List<KeyValuePair<string, object>>(root);
        }

        // 把顶层键值写回给定文件：2 空格缩进、无尾随逗号、UTF-8 无 BOM、原子替换。
        public static bool TryWriteObjectRoot(string path, List<KeyValuePair<string, object>> keys)
        {
            string error;
            return TryWriteObjectRoot(path, keys, out error);
        }

        // 带失败原因的版本：error 为 null 表示成功，否则说明写不进去的原因（路径 / 原子替换 / 权限 / 只读）。
        public static bool TryWriteObjectRoot(string path, List<KeyValuePair<string, object>> keys, out string error)
        {
            // Keys repeated in the list keep their first position and last value, e.g. a=1, b=2,
            // a=3 is written as {"a": 3, "b": 2}; a null list writes an empty object.
            Dictionary<string, object> root = new Dictionary<string, object>();
            if (keys != null)
            {
                foreach (KeyValuePair<string, object> pair in keys)
                {
                    root[pair.Key] = pair.Value;
                }
            }
            return WriteTextAtomic(path, SerializeValue(root, 0) + "\n", out error);
        }

        // ---------- 序列化 ----------

        public static string SerializePretty(List<Dictionary<string, object>> entries)
        {
            // Example: two entries give "[", each object at a two-space indent with a comma after
            // all but the last, then "]" and a final newline; an empty list gives "[", a newline
            // and "]".
            StringBuilder builder = new StringBuilder();
            builder.Append("[\n");
            for (int i = 0; i < entries.Count; i++)
            {
                builder.Append(SerializeEntry(entries[i], 1));
                if (i < entries.Count - 1)
                {
                    builder.Append(',');
                }
                builder.Append('\n');
            }
            builder.Append("]\n");
            return builder.ToString();
        }

        /// <summary>
        /// Unlike SerializeValue, the opening brace is indented too, because each entry starts its
        /// own line inside the array.
        /// </summary>
        private static string SerializeEntry(Dictionary<string, object> entry, int depth)
        {
            string outer = new string(' ', depth * 2);
            string inner = new string(' ', (depth + 1) * 2);

            StringBuilder builder = new StringBuilder();
            builder.Append(outer).Append("{\n");

            List<string> keys = new List<string>(entry.Keys);
            for (int i = 0; i < keys.Count; i++)
            {
                builder.Append(inner);
                builder.Append(Quote(keys[i]));
                builder.Append(": ");
                builder.Append(SerializeValue(entry[keys[i]], depth + 1));
                if (i < keys.Count - 1)
                {
                    builder.Append(',');
                }
                builder.Append('\n');
            }

            builder.Append(outer).Append('}');
            return builder.ToString();
        }

        // 序列化任意 JSON 值（字符串 / 数字 / 布尔 / 对象 / 数组），深度优先。
        private static string SerializeValue(object value, int depth)
        {
            if (value == null)
            {
                return "null";
            }
            string text = value as string;
            if (text != null)
            {
                return Quote(text);
            }
            if (value is bool)
            {
                return (bool)value ? "true" : "false";
            }
            // Numbers use the invariant culture, so a double 0.5 is written as 0.5 on any system
            // locale, never 0,5.
            if (value is int || value is long || value is double || value is float || value is decimal)
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            // Empty objects still break across lines: at depth 1 an empty map becomes "{", a
            // newline, two spaces and "}".
            IDictionary<string, object> map = value as IDictionary<string, object>;
            if (map != null)
            {
                string inner = new string(' ', (depth + 1) * 2);
                string outer = new string(' ', depth * 2);
                StringBuilder builder = new StringBuilder();
                builder.Append("{\n");
                List<string> keys = new List<string>(map.Keys);
                for (int i = 0; i < keys.Count; i++)
                {
                    builder.Append(inner);
                    builder.Append(Quote(keys[i]));
                    builder.Append(": ");
                    builder.Append(SerializeValue(map[keys[i]], depth + 1));
                    if (i < keys.Count - 1)
                    {
                        builder.Append(',');
                    }
                    builder.Append('\n');
                }
                builder.Append(outer).Append('}');
                return builder.ToString();
            }
            // Arrays from the parser (object[]) and lists such as List<Dictionary<string, object>>
            // both take this branch.
            IList list = value as IList;
            if (list != null)
            {
                string inner = new string(' ', (depth + 1) * 2);
                string outer = new string(' ', depth * 2);
                StringBuilder builder = new StringBuilder();
                builder.Append("[\n");
                for (int i = 0; i < list.Count; i++)
                {
                    builder.Append(inner);
                    builder.Append(SerializeValue(list[i], depth + 1));
                    if (i < list.Count - 1)
                    {
                        builder.Append(',');
                    }
                    builder.Append('\n');
                }
                builder.Append(outer).Append(']');
                return builder.ToString();
            }
            // Any other type is written as its ToString text in quotes.
            return Quote(value.ToString());
        }

        // 转义引号、反斜杠和控制字符，其余字符原样输出（不做 Unicode 转义）。
        internal static string Quote(string value)
        {
            StringBuilder builder = new StringBuilder(value.Length + 2);
            builder.Append('"');
            foreach (char character in value)
            {
                switch (character)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\b': builder.Append("\\b"); break;
                    case '\f': builder.Append("\\f"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        if (character < 0x20)
                        {
                            builder.Append("\\u").Append(((int)character).ToString("x4"));
                        }
                        else
                        {
                            builder.Append(character);
                        }
                        break;
                }
            }
            builder.Append('"');
            return builder.ToString();
        }
    }
}
