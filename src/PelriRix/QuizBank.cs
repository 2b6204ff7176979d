/*
 * Answers quiz questions offline from a tab-separated bank embedded in the assembly, which maps
 * normalized question text to an answer. Ensure loads the bank once under a lock. A question
 * listed twice with different answers is stored with a null value so it is never returned. Find
 * normalizes the recognized text and first looks for the longest bank key contained in it. Only
 * when no key is contained does it compare up to three of the longest line fragments against every
 * key by bounded edit distance. A fuzzy match is returned only if it is both similar enough and
 * clearly ahead of the runner-up, so uncertain cases give null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FenvaNix;

namespace PelriRix
{
    /// <summary>
    /// 本地题库：题面 -> 答案，内嵌资源，离线即可查。
    /// 先精确包含匹配，没命中再逐行模糊匹配（只在相似度足够高且领先明显时采用）。
    /// </summary>
    internal static class QuizBank
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// Null until Ensure runs; afterwards it is never null, though it is empty if the resource
        /// is missing. Keys are normalized, and a null value marks a conflicting question.
        /// </summary>
        private static Dictionary<string, string> _map;
        private static int _ambiguous;

        public static int Count
        {
            // The count includes conflict entries.
            get { Ensure(); return _map == null ? 0 : _map.Count; }
        }

        /// <summary>
        /// 在题库里找最匹配的题目，返回答案；找不到（含冲突题、低置信度）返回 null。
        /// </summary>
        public static string Find(string ocrText)
        {
            Ensure();
            if (_map == null || _map.Count == 0 || string.IsNullOrEmpty(ocrText)) return null;
            string normalized = Normalize(ocrText);
            // Text with fewer than six normalized characters gives no match.
            if (normalized.Length < 6) return null;

            // 第一步：精确包含（OCR 完整，最常见的命中路径）
            string best = null;
            int bestLen = 0;
            foreach (var pair in _map)
            {
                if (pair.Value == null) continue; // null = 冲突记录，永不命中
                // Keys of four or five characters are loaded but skipped here and in the fuzzy
                // pass.
                if (pair.Key.Length < 6) continue;
                // Only a longer key can replace the current best, so the longest contained key
                // wins: if 10- and 14-character keys both occur, the 14-character key's answer is
                // returned. Among keys of equal length, the first one enumerated stays.
                if (pair.Key.Length <= bestLen) continue;
                if (normalized.IndexOf(pair.Key, StringComparison.Ordinal) >= 0)
                {
                    best = pair.Value;
                    bestLen = pair.Key.Length;
                }
            }
            if (best != null) return best;

            // 第二步：完全没命中时，按行（以及问号前的部分）逐段模糊匹配
            var candidates = new List<string>();
            // Fragments are cut from the raw text because Normalize removes line breaks.
            string[] rawLines = ocrText.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string rawLine in rawLines)
            {
                string n = Normalize(rawLine);
                if (n.Length >= 6) candidates.Add(n);
                // Full-width and ASCII question marks both cut the line. The fragment keeps the
                // mark, but Normalize then drops it.
                int questionMark = rawLine.IndexOfAny(new char[] { '？', '?' });
                // A mark at position 0 is skipped because nothing comes before it.
                if (questionMark > 0)
                {
                    string left = Normalize(rawLine.Substring(0, questionMark + 1));
                    if (left.Length >= 6) candidates.Add(left);
                }
            }
            if (candidates.Count == 0) return null;
            // 按长度降序，只保留最长的 3 段
            candidates.Sort(delegate(string a, string b) { return b.Length.CompareTo(a.Length); });
            // List.Sort is unstable, so fragments of equal length have no defined order.
            if (candidates.Count > 3) candidates.RemoveRange(3, candidates.Count - 3);

            double bestScore = 0;
            double secondScore = 0;
            string bestAnswer = null;
            string secondAnswer = null;
            foreach (string cand in candidates)
            {
                foreach (var pair in _map)
                {
                    if (pair.Value == null) continue;
                    if (pair.Key.Length < 6) continue;
                    int lenDiff = Math.Abs(pair.Key.Length - cand.Length);
                    // Skips keys whose length differs by more than max(6, a third of the
                    // fragment): a 30-character fragment allows 10, and a 12-character one allows
                    // 6. This avoids running the edit distance on them.
                    if (lenDiff > Math.Max(6, cand.Length / 3)) continue;
                    double score = Similarity(cand, pair.Key);
                    // Best and runner-up are tracked across all fragments together. A score equal
                    // to the best does not displace it, but it can become the runner-up.
                    if (score > bestScore)
                    {
                        secondScore = bestScore;
                        secondAnswer = bestAnswer;
                        bestScore = score;
                        bestAnswer = pair.Value;
                    }
                    else if (score > secondScore)
                    {
                        secondScore = score;
                        secondAnswer = pair.Value;
                    }
                }
            }
            // 阈值 0.82 + 领先优势：宁可不认也不误判
            if (bestScore >= 0.82 && (secondAnswer == null || secondAnswer == bestAnswer || bestScore - secondScore >= 0.04))
            {
                return bestAnswer;
            }
            return null;
        }

        private static void Ensure()
        {
            if (_map != null) return;
            lock (Sync)
            {
                if (_map != null) return;
                Dictionary<string, string> map = new Dictionary<string, string>();
                int ambiguous = 0;
                try
                {
                    // Looked up by this exact manifest name; if the resource is missing, the bank
                    // stays empty.
                    using (Stream stream = typeof(QuizBank).Assembly.GetManifestResourceStream("PelriRix.quiz-bank.tsv"))
                    {
                        if (stream == null)
                        {
                            Diagnostics.Write("本地题库资源不存在");
                            // An empty map is published so later calls do not repeat the lookup.
                            _map = map;
                            return;
                        }
                        using (var reader = new StreamReader(stream, Encoding.UTF8))
                        {
                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                if (line.Length == 0 || line[0] == '#') continue;
                                int tab = line.IndexOf('\t');
                                // There must be text on both sides of the first tab, so a leading
                                // tab or a tab as the last character skips the line. Any later
                                // tabs stay inside the answer.
                                if (tab <= 0 || tab >= line.Length - 1) continue;
                                string key = Normalize(line.Substring(0, tab));
                                string answer = line.Substring(tab + 1).Trim();
                                // Questions under four normalized characters are dropped; the
                                // answer is only trimmed, not normalized.
                                if (key.Length < 4 || answer.Length == 0) continue;
                                string existing;
                                if (map.TryGetValue(key, out existing))
                                {
                                    // Exact repeats are ignored. Once a key is null, any later
                                    // line for it differs from null and is counted as another
                                    // conflict.
                                    if (existing != answer)
                                    {
                                        // 同一题面出现不同答案：标记为冲突，
                                        // 查询时跳过——宁可不答也不答错
                                        map[key] = null;
                                        ambiguous++;
                                    }
                                    continue;
                                }
                                map[key] = answer;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A read error keeps the lines loaded before it, and that partial map is still
                    // published below.
                    Diagnostics.Write("加载本地题库失败：" + ex.Message);
                }
                _ambiguous = ambiguous;
                // Published only after every line is processed, which is what lets the unlocked
                // null check at the top skip the lock.
                _map = map;
                Diagnostics.Write("本地题库已加载：" + map.Count + " 条，冲突 " + ambiguous + " 条");
            }
        }

        private static string Normalize(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            StringBuilder sb = new StringBuilder(text.Length);
            foreach (char raw in text)
            {
                char c = raw;
                // 全角转半角，去掉空白和 OCR 插入的噪声标点
                if (c >= 0xFF01 && c <= 0xFF5E) c = (char)(c - 0xFF01 + 0x21);
                else if (c == ' ' || c == '　') continue;
                if (c >= 'A' && c <= 'Z') c = char.ToLowerInvariant(c);
                // Only digits, lowercase Latin letters and CJK ideographs in 4E00–9FFF are kept;
                // punctuation, spaces and line breaks are dropped. For example, 'Ａ１ 题目？' becomes
                // 'a1题目'.
                if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 0x4E00 && c <= 0x9FFF))
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>基于编辑距离的相似度（0-1）</summary>
        private static double Similarity(string a, string b)
        {
            int la = a.Length, lb = b.Length;
            int max = Math.Max(la, lb);
            // Two empty strings count as identical.
            if (max == 0) return 1;
            // The limit is 18% of the longer length but at least 2: 20 characters allow 3 edits
            // and 10 characters allow 2.
            int dist = Distance(a, b, Math.Max(2, (int)Math.Floor(max * 0.18)));
            // Above the limit the score is 0; otherwise 20 characters with 3 edits score 0.85.
            if (dist > Math.Max(2, (int)Math.Floor(max * 0.18))) return 0;
            return 1.0 - (double)dist / max;
        }

        /// <summary>带上限的编辑距离：超过 limit 就提前放弃，省时间</summary>
        private static int Distance(string a, string b, int limit)
        {
            // An empty side returns the other side's length without applying the limit.
            if (a.Length == 0) return b.Length;
            if (b.Length == 0) return a.Length;
            // The length gap alone is a lower bound on the distance, so a larger gap is rejected
            // before any row is built.
            if (Math.Abs(a.Length - b.Length) > limit) return limit + 1;
            // Only two rows of the table are kept and swapped, so memory grows with b's length
            // only.
            int[] prev = new int[b.Length + 1];
            int[] curr = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++) prev[j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                curr[0] = i;
                int min = curr[0];
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = (a[i - 1] == b[j - 1]) ? 0 : 1;
                    int v = Math.Min(Math.Min(curr[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
                    curr[j] = v;
                    if (v < min) min = v;
                }
                // A row's minimum never falls in later rows, so once it exceeds the limit the
                // final distance must exceed it too.
                if (min > limit) return limit + 1;
                int[] tmp = prev; prev = curr; curr = tmp;
            }
            // After the last swap, prev holds the final row.
            return prev[b.Length];
        }
    }
}
