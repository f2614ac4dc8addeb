using System;
using System.Globalization;
using System.Text;

namespace WaterTD.Game
{
    /// <summary>The one place a tester's words become JSON.
    ///
    /// Hand-rolled because the endpoint reads a few fixed shapes and nothing
    /// else: escaping, types and key order are decided here.</summary>
    public static class PlaytestJson
    {
        /// <summary>The JSON string escapes: quote, backslash, control bytes.
        /// Multi-byte UTF-8 (the German "München") passes through as the bytes
        /// it already is; the endpoint reads UTF-8.</summary>
        public static string Escape(string s)
        {
            // Null and empty both become "", so Q writes an empty string, never a JSON null.
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }

            var b = new StringBuilder(s.Length + 8);
            foreach (var ch in s)
            {
                switch (ch)
                {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    default:
                        if (ch < 0x20)
                        {
                            b.Append("\\u").Append(((int)ch).ToString("x4"));
                        }
                        else
                        {
                            b.Append(ch);
                        }

                        break;
                }
            }

            return b.ToString();
        }

        private static string Q(string s)
        {
            return "\"" + Escape(s) + "\"";
        }

        /// <summary>UTC ISO-8601, "Z" exact: the endpoint rejects an offset
        /// rather than converting it, so the suffix is not negotiable.</summary>
        public static string Utc(DateTime utc)
        {
            // The value is formatted as given with no conversion, so the caller passes a UTC time;
            // T and Z are written literally.
            return utc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        /// <summary>The identity and GPU fields every object opens with. A
        /// missing fps is written as null; the id and the low fps are left
        /// out when absent.</summary>
        public static string Common(string tester, string build, string whenUtc, float? fps,
            string gpu, string id = null, float? fpsLow = null)
        {
            var n = CultureInfo.InvariantCulture;
            // Key order is fixed; fps and fpsLow keep one decimal, so 59.94 is written as 59.9.
            return "\"tester\":" + Q(tester) + ",\"build\":" + Q(build) + ",\"utc\":" + Q(whenUtc)
                 + ",\"fps\":" + (fps is float v ? v.ToString("0.0", n) : "null")
                 + ",\"gpu\":" + Q(gpu)
                 + (id != null ? ",\"id\":" + Q(id) : "")
                 + (fpsLow is float l ? ",\"fpsLow\":" + l.ToString("0.0", n) : "");
        }

        /// <summary>Machine facts behind a session's FPS.</summary>
        public static string Hardware(string cpu, int cores, int ramMb, int vramMb,
            int width, int height, int hz, string screen, int uiScale, bool vsync,
            int frameCap, string os, string api)
        {
            var n = CultureInfo.InvariantCulture;
            // Invariant culture keeps numbers free of local separators; the resolution is a string
            // such as "1920x1080".
            return "\"cpu\":" + Q(cpu) + ",\"cores\":" + cores.ToString(n)
                 + ",\"ram\":" + ramMb.ToString(n) + ",\"vram\":" + vramMb.ToString(n)
                 + ",\"res\":" + Q(width.ToString(n) + "x" + height.ToString(n))
                 + ",\"hz\":" + hz.ToString(n) + ",\"screen\":" + Q(screen)
                 + ",\"uiScale\":" + uiScale.ToString(n)
                 + ",\"vsync\":" + (vsync ? "true" : "false")
                 + ",\"frameCap\":" + frameCap.ToString(n) + ",\"os\":" + Q(os)
                 + ",\"api\":" + Q(api);
        }

        /// <summary>Common plus the attempt's own fields. The attempt line is
        /// already an object, so only its opening brace gives way.</summary>
        public static string WrapAttempt(string common, string attemptLine)
        {
            // common carries no braces of its own; attemptLine must be non-empty and open with its
            // brace. Example: "a":1 and {"b":2} give {"a":1,"b":2}.
            return "{" + common + "," + attemptLine.Substring(1);
        }

        /// <summary>A purchase with its three remaining pools.</summary>
        public static string Buy(string common, string node, int rank,
            int basicLeft, int clearLeft, int perfectLeft)
        {
            var n = CultureInfo.InvariantCulture;
            // Every purchase carries the fixed kind "buy" after the common fields.
            return "{" + common + ",\"kind\":\"buy\",\"node\":" + Q(node)
                 + ",\"rank\":" + rank.ToString(n)
                 + ",\"basicLeft\":" + basicLeft.ToString(n)
                 + ",\"clearLeft\":" + clearLeft.ToString(n)
                 + ",\"perfectLeft\":" + perfectLeft.ToString(n) + "}";
        }

        public static string Session(string common, int cleared, int ranks,
            string hardware = null)
        {
            var n = CultureInfo.InvariantCulture;
            // Null and empty hardware both leave the machine facts out.
            return "{" + common + ",\"kind\":\"session\",\"cleared\":" + cleared.ToString(n)
                 + ",\"ranks\":" + ranks.ToString(n)
                 + (string.IsNullOrEmpty(hardware) ? "" : "," + hardware) + "}";
        }
    }
}
