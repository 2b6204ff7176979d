/*
 * Recognizes text in screenshots locally with the PaddleOCR engine and returns the lines together
 * with a confidence score. A single engine instance is built lazily, either in the background by
 * Warmup or on the first Recognize. Sync guards both the build and every DetectText call, so
 * recognitions run one at a time. The build is attempted only once: after a failure, Failed stays
 * set and later calls get an empty result without retrying. Recognize joins the engine's text
 * blocks into lines and scores the result by its weakest block.
 */
using System;
using System.Diagnostics;
using System.Threading;
using FenvaNix;
using PaddleOCRSharp;

namespace PelriRix
{
    /// <summary>本地识字的结果；Text 为空表示这次没识别出文字</summary>
    internal sealed class OcrText
    {
        /// <summary>
        /// Empty text with Score zero means nothing was recognized or the engine was unavailable.
        /// </summary>
        public string Text = "";
        /// <summary>
        /// The lowest score among the recognized blocks; it has meaning only when Text is
        /// non-empty.
        /// </summary>
        public double Score;
    }

    /// <summary>
    /// 本地文字识别：PaddleOCR，把题目截图里的字读出来，不走网络。
    /// 引擎访问用锁串行。
    /// </summary>
    internal static class Ocr
    {
        private static readonly object Sync = new object();
        private static PaddleOCREngine _engine;
        /// <summary>
        /// Volatile, so the unlocked check in EnsureEngine and the Ready and Failed properties see
        /// values written under the lock by another thread.
        /// </summary>
        private static volatile bool _ready;
        private static volatile bool _failed;
        /// <summary>
        /// Message of the exception that made the build fail; it stays empty otherwise.
        /// </summary>
        private static string _error = "";

        public static bool Ready { get { return _ready; } }
        public static bool Failed { get { return _failed; } }
        public static string Error { get { return _error; } }

        /// <summary>
        /// 后台预热：工具一启动就把引擎拉起来，第一次识别不用干等。
        /// </summary>
        public static void Warmup()
        {
            // Returns at once. The engine is built on a pool thread, and a Recognize call made
            // meanwhile blocks on Sync until that build ends.
            ThreadPool.QueueUserWorkItem(delegate { EnsureEngine(); });
        }

        private static PaddleOCREngine EnsureEngine()
        {
            // _ready is set only after _engine is assigned, so this unlocked check hands out only
            // a finished engine.
            if (_ready) return _engine;
            lock (Sync)
            {
                if (_ready) return _engine;
                // A failed build is not retried for the rest of the run.
                if (_failed) return null;
                var sw = Stopwatch.StartNew();
                try
                {
                    // 先用 MKLDNN（oneDNN）加速推理；个别机器 CPU 指令集不全会起不来，
                    // 失败就回退到普通模式，功能不受影响、只是慢一点。
                    try { _engine = CreateEngine(true); }
                    catch (Exception fast)
                    {
                        Diagnostics.Write("启用加速失败，回退普通模式：" + fast.GetType().Name + " " + fast.Message);
                        // If this fallback also throws, the outer catch marks the engine as
                        // failed.
                        _engine = CreateEngine(false);
                    }
                    _ready = true;
                    Diagnostics.Write("本地识字引擎就绪：" + sw.ElapsedMilliseconds + "ms");
                }
                catch (Exception ex)
                {
                    _failed = true;
                    _error = ex.Message;
                    Diagnostics.Write("本地识字引擎初始化失败：" + ex.GetType().Name + " " + ex.Message);
                }
                return _ready ? _engine : null;
            }
        }

        private static PaddleOCREngine CreateEngine(bool mkldnn)
        {
            var param = new OCRParameter();
            param.enable_mkldnn = mkldnn;
            // 截图方向是固定的，关掉方向分类器能少一个模型，识别更快
            param.use_angle_cls = false;
            // 识别线程数取 2 到 8：截图本来就很小，线程越多调度开销越大
            int threads = Environment.ProcessorCount;
            // Clamped to the range 2..8: a 16-core machine gets 8, and a single-core machine still
            // gets 2.
            if (threads > 8) threads = 8;
            if (threads < 2) threads = 2;
            param.cpu_math_library_num_threads = threads;
            // V5 中文模型
            return new PaddleOCREngine(OCRModelConfig.V5_CN, param);
        }

        /// <summary>识别一张截图，返回识别出的文字和整体置信度（取各行里最低的，偏保守）。</summary>
        public static OcrText Recognize(System.Drawing.Bitmap bitmap)
        {
            var result = new OcrText();
            // On first use this may block for the whole engine build if Warmup has not finished.
            var engine = EnsureEngine();
            if (engine == null || bitmap == null) return result;
            var sw = Stopwatch.StartNew();
            try
            {
                OCRResult ocr;
                lock (Sync)
                {
                    // The lock covers only DetectText; collecting the blocks below runs outside
                    // it.
                    ocr = engine.DetectText(bitmap);
                }
                if (ocr == null) return result;
                var sb = new System.Text.StringBuilder();
                // Starts at 1 so the first block's score replaces it; blocks with empty text are
                // skipped and never lower it.
                double minScore = 1d;
                bool any = false;
                if (ocr.TextBlocks != null)
                {
                    foreach (TextBlock block in ocr.TextBlocks)
                    {
                        if (block == null || string.IsNullOrEmpty(block.Text)) continue;
                        // Each block becomes its own trimmed line.
                        sb.AppendLine(block.Text.Trim());
                        minScore = Math.Min(minScore, block.Score);
                        any = true;
                    }
                }
                // Blocks that were all empty give the same empty result as no blocks at all.
                if (!any) return result;
                result.Score = minScore;
                // The final Trim drops the line break left by the last AppendLine.
                result.Text = sb.ToString().Trim();
                Diagnostics.Write("本地识字 " + sw.ElapsedMilliseconds + "ms，置信度 " + result.Score.ToString("0.00") + "，字数 " + result.Text.Length);
                return result;
            }
            catch (Exception ex)
            {
                // Errors are logged and the caller gets an empty result instead of an exception.
                Diagnostics.Write("本地识字失败：" + ex.GetType().Name + " " + ex.Message);
                return result;
            }
        }
    }
}
