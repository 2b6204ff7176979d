/*
 * Keeps a diagnostic trail: each Write stamps a message with the time, keeps it in a 400-line
 * in-memory buffer and appends it to a log file under the user's application data folder. Init
 * must run first to pick the file; before that, or if the folder can't be created, lines stay in
 * memory only. RecentLines and Dump read the same buffer under the same lock, and Dump adds
 * environment details in front for a report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Text;

namespace FenvaNix
{
    // 问题排查：把这台电脑上正在发生什么记下来
    //
    // 设计原则：
    //   1. 永远不能影响主流程 —— 写日志文件抛异常都吞掉，写日志绝不能让辅助软件崩掉
    //   2. 内存缓冲 + 同步落盘
    internal static class Diagnostics
    {
        /// <summary>
        /// Guards Buffer and the file append together, so lines from several threads keep the same
        /// order in memory and on disk.
        /// </summary>
        private static readonly object Sync = new object();
        private static readonly List<string> Buffer = new List<string>();
        private const int MaxLines = 400;
        /// <summary>
        /// Null means memory-only logging.
        /// </summary>
        private static string _file;

        public static void Init(string appDirName)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), appDirName);
                Directory.CreateDirectory(dir);
                _file = Path.Combine(dir, "diagnostics.log");
            }
            catch
            {
                // Falls back to memory-only logging so a failed setup never stops startup.
                _file = null;
            }
            Write("软件启动 v" + Version + "（" + ExeName() + "）");
        }

        private static string ExeName()
        {
            try { return Path.GetFileName(Assembly.GetEntryAssembly().Location); }
            catch { return "unknown"; }
        }

        /// <summary>
        /// Three-part version of the entry assembly, or "0.0.0" if it can't be read.
        /// </summary>
        public static string Version
        {
            get
            {
                try { return Assembly.GetEntryAssembly().GetName().Version.ToString(3); }
                catch { return "0.0.0"; }
            }
        }

        /// <summary>
        /// Any failure to read the current identity reports false.
        /// </summary>
        public static bool IsAdmin()
        {
            try
            {
                return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        public static void Write(string message)
        {
            string line = DateTime.Now.ToString("HH:mm:ss.fff") + "  " + message;
            lock (Sync)
            {
                Buffer.Add(line);
                // Drops the oldest lines beyond 400; for example, at 401 lines RemoveRange(0, 1)
                // removes the first one.
                if (Buffer.Count > MaxLines) { Buffer.RemoveRange(0, Buffer.Count - MaxLines); }
                if (_file != null)
                {
                    try
                    {
                        // The file copy gets the date in front, since buffered lines carry only
                        // the time; write errors are ignored.
                        File.AppendAllText(_file, DateTime.Now.ToString("yyyy-MM-dd ") + line + Environment.NewLine, Encoding.UTF8);
                    }
                    catch { }
                }
            }
        }

        // 最近 count 行
        public static string RecentLines(int count)
        {
            lock (Sync)
            {
                // A count larger than the buffer returns everything; zero or a negative count
                // returns an empty string.
                int from = Math.Max(0, Buffer.Count - count);
                StringBuilder sb = new StringBuilder();
                for (int i = from; i < Buffer.Count; i++) { sb.AppendLine(Buffer[i]); }
                return sb.ToString().TrimEnd();
            }
        }

        // 整份内存轨迹，前面附上运行环境信息
        public static string Dump()
        {
            lock (Sync)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("软件版本：" + Version);
                sb.AppendLine("系统版本：" + Environment.OSVersion.VersionString);
                sb.AppendLine("进程位数：" + (Environment.Is64BitProcess ? "64 位" : "32 位"));
                sb.AppendLine("管理员权限：" + (IsAdmin() ? "是" : "否"));
                sb.AppendLine("生成时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine("---------------- 诊断日志 ----------------");
                foreach (string line in Buffer) { sb.AppendLine(line); }
                return sb.ToString();
            }
        }
    }
}
