// Stand-in for the PaddleOCRSharp library (PaddleOCR engine for .NET), which no package
// registry here serves. Only the members that PelriRix's OcrText.cs calls are here; the
// recognition itself is handed on to Debian's tesseract program with the chi_sim model that
// lies in the inference folder beside this DLL, as the real engine's models do.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;

namespace PaddleOCRSharp
{
    public sealed class OCRModelConfig
    {
        public static readonly OCRModelConfig V5_CN = new OCRModelConfig { Language = "chi_sim" };

        public string Language;
    }

    public sealed class OCRParameter
    {
        public bool enable_mkldnn = true;
        public bool use_angle_cls;
        public int cpu_math_library_num_threads = 2;
    }

    public sealed class TextBlock
    {
        public string Text = "";
        public float Score;
    }

    public sealed class OCRResult
    {
        public List<TextBlock> TextBlocks = new List<TextBlock>();
    }

    public sealed class PaddleOCREngine
    {
        private readonly string _modelDir;
        private readonly string _language;
        private readonly int _threads;

        public PaddleOCREngine(OCRModelConfig config, OCRParameter parameter)
        {
            _language = config.Language;
            _threads = parameter.cpu_math_library_num_threads;
            _modelDir = Path.Combine(Path.GetDirectoryName(typeof(PaddleOCREngine).Assembly.Location), "inference");
            if (!File.Exists(Path.Combine(_modelDir, _language + ".traineddata")))
            {
                throw new FileNotFoundException("识字模型不存在：" + Path.Combine(_modelDir, _language + ".traineddata"));
            }
            // Fails here, as the real engine does, when the recognizer can't be started at all.
            Run("--version", 10000);
        }

        public OCRResult DetectText(Bitmap bitmap)
        {
            string image = Path.Combine(Path.GetTempPath(), "ocr-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                bitmap.Save(image, ImageFormat.Png);
                string tsv = Run("\"" + image + "\" stdout --tessdata-dir \"" + _modelDir + "\" -l " + _language + " --psm 6 -c tessedit_create_tsv=1", 60000);
                return ParseLines(tsv);
            }
            finally
            {
                try { File.Delete(image); } catch { }
            }
        }

        // tesseract's TSV has one row a word (level 5) with its block, paragraph and line number;
        // words of a line are joined, and the line's score is the mean of its words' confidences.
        private static OCRResult ParseLines(string tsv)
        {
            var result = new OCRResult();
            var order = new List<string>();
            var words = new Dictionary<string, List<string>>();
            var confidences = new Dictionary<string, List<float>>();
            foreach (string row in tsv.Split('\n'))
            {
                string[] cols = row.TrimEnd('\r').Split('\t');
                if (cols.Length < 12 || cols[0] != "5" || cols[11].Trim().Length == 0) continue;
                float conf;
                if (!float.TryParse(cols[10], NumberStyles.Float, CultureInfo.InvariantCulture, out conf) || conf < 0) continue;
                string key = cols[2] + "." + cols[3] + "." + cols[4];
                if (!words.ContainsKey(key))
                {
                    order.Add(key);
                    words[key] = new List<string>();
                    confidences[key] = new List<float>();
                }
                words[key].Add(cols[11].Trim());
                confidences[key].Add(conf);
            }
            foreach (string key in order)
            {
                float sum = 0;
                foreach (float c in confidences[key]) sum += c;
                // Chinese words are joined as they stand; a space is kept only between Latin words.
                var text = new StringBuilder();
                foreach (string word in words[key])
                {
                    if (text.Length > 0 && char.IsLetterOrDigit(text[text.Length - 1]) && text[text.Length - 1] < 0x80 && word[0] < 0x80) text.Append(' ');
                    text.Append(word);
                }
                result.TextBlocks.Add(new TextBlock { Text = text.ToString(), Score = sum / confidences[key].Count / 100f });
            }
            return result;
        }

        private string Run(string arguments, int timeoutMs)
        {
            var psi = new ProcessStartInfo("tesseract", arguments);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.EnvironmentVariables["OMP_THREAD_LIMIT"] = _threads.ToString(CultureInfo.InvariantCulture);
            using (Process process = Process.Start(psi))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(timeoutMs))
                {
                    try { process.Kill(); } catch { }
                    throw new TimeoutException("tesseract 超时");
                }
                if (process.ExitCode != 0) throw new InvalidOperationException("tesseract 失败：" + error.Result.Trim());
                return output;
            }
        }
    }
}
