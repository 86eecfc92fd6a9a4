/*
 * Parses an in-memory multipart/form-data body. Parse reads the boundary from the content type and
 * walks each part between boundary matches found by IndexOf. For each part it reads the headers,
 * and Param takes name and filename from Content-Disposition. Parts with a filename go into files
 * as EngineFile, and the rest are decoded as UTF-8 into form.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;

namespace CalteRo
{
    // 解析 multipart/form-data,文件部分只进内存(byte[]),绝不落地。
    internal static class Multipart
    {
        // 把请求体切成 form 字段(form)和 文件字段(files: byte[],绝不写磁盘)。
        public static void Parse(byte[] body, string contentType, NameValueCollection form, Dictionary<string, EngineFile> files)
        {
            // For "multipart/form-data; boundary=\"ab\"", Substring(9) skips "boundary=" and the
            // quotes are trimmed, giving ab.
            var boundary = contentType.Split(';').Select(x => x.Trim()).Where(x => x.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase))
                                      .Select(x => x.Substring(9).Trim('"')).FirstOrDefault();
            if (string.IsNullOrEmpty(boundary)) return;
            var sep = Encoding.ASCII.GetBytes("--" + boundary);
            var headEnd = new byte[] { 13, 10, 13, 10 }; // \r\n\r\n
            int pos = IndexOf(body, sep, 0);
            while (pos >= 0)
            {
                int hs = pos + sep.Length;
                // A separator followed directly by "--" is the closing delimiter, so parsing ends.
                if (hs + 1 < body.Length && body[hs] == '-' && body[hs + 1] == '-') break; // 结束
                // Assumes CRLF follows the separator without checking those bytes.
                hs += 2; // 跳 \r\n
                int next = IndexOf(body, sep, hs);
                if (next < 0) break;
                int he = IndexOf(body, headEnd, hs);
                // If the header block is unterminated or runs past the next separator, the
                // remaining parts are dropped.
                if (he < 0 || he > next) break;
                var headerText = Encoding.UTF8.GetString(body, hs, he - hs);
                int ts = he + 4;
                int te = next - 2; // 去掉结尾的 \r\n
                // Clamps so a part with no content gives a zero-length array, not a negative
                // length.
                if (te < ts) te = ts;
                string name = null, filename = null, ctype = "application/octet-stream";
                foreach (var line in headerText.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int c = line.IndexOf(':');
                    if (c < 0) continue;
                    var k = line.Substring(0, c).Trim(); var v = line.Substring(c + 1).Trim();
                    if (k.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) ctype = v;
                    if (k.Equals("Content-Disposition", StringComparison.OrdinalIgnoreCase)) { name = Param(v, "name"); filename = Param(v, "filename"); }
                }
                if (name != null)
                {
                    var data = new byte[te - ts];
                    Buffer.BlockCopy(body, ts, data, 0, data.Length);
                    // A repeated file field name overwrites the earlier entry, while repeated form
                    // fields are all kept by Add.
                    if (filename != null) files[name] = new EngineFile(filename, ctype, data); // 绝不落地文件系统
                    else form.Add(name, Encoding.UTF8.GetString(data));
                }
                pos = next;
            }
        }

        private static string Param(string header, string key)
        {
            foreach (var part in header.Split(';'))
            {
                var s = part.Trim();
                // The prefix test includes "=", so the key "name" does not match "filename=".
                if (s.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase)) return s.Substring(key.Length + 1).Trim().Trim('"');
            }
            return null;
        }

        private static int IndexOf(byte[] hay, byte[] needle, int from)
        {
            // Brute-force byte scan that returns -1 when the needle cannot fit after from.
            for (int i = Math.Max(0, from); i <= hay.Length - needle.Length; i++)
            {
                bool ok = true;
                for (int j = 0; j < needle.Length; j++) if (hay[i + j] != needle[j]) { ok = false; break; }
                if (ok) return i;
            }
            return -1;
        }
    }
}
