/*
 * Builds one shuffled exam version in a new Word document from questions already located in a
 * source document, and returns its answer key. Each of up to four parts copies its question blocks
 * through CopyViaRAM, optionally reorders questions and options, strips the highlight or red-font
 * marks that flag correct answers, and renumbers each question with CleanPastedQuestion. Parts
 * I–III collect key entries in lists that are passed to CreateAnswerKeyPage and returned, so each
 * list keeps one entry per question in printed order, with an empty string or a default where no
 * key was found. The finished document is saved under a name built from the title and exam code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.IO;
using Word = Microsoft.Office.Interop.Word;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;

namespace WordAddIn2
{
    public partial class Ribbon1
    {
        /// <summary>
        /// kieuTron picks the shuffle mode: 1 reorders both questions and options, 2 only
        /// questions, 3 only options, and any other value keeps the source order. The exam code is
        /// 100 + seed, so seed 3 gives code 103.
        /// </summary>
        private ExamKeyData GenerateExam_EngineRAM(
            Word.Application app, Word.Document srcDoc, ExamData srcData, int seed,
            string tieuDe, string thoiGian, string thuMucLuu, int kieuTron)
        {
            Word.Document doc = app.Documents.Add(Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            int maDe = 100 + seed;
            // One generator serves every part in order, so the draws for later parts depend on how
            // many were used before them. The clock millisecond makes two runs with the same seed
            // differ, and adding it below seed * 1000 keeps the seeds of different codes apart.
            Random rnd = new Random(seed * 1000 + DateTime.Now.Millisecond);

            SetupPageStandard(doc);
            CreateExamHeader(doc, tieuDe, "TOÁN", thoiGian, maDe);
            CreateExamFooter(doc, maDe);

            // The three key lists fill in parallel with the questions written, so an entry's index
            // is the question's position within its part.
            List<string> keyP1 = new List<string>(); List<string> keyP2 = new List<string>(); List<string> keyP3 = new List<string>();

            // --- XỬ LÝ PHẦN I ---
            if (srcData.Part1.Count > 0)
            {
                InsertPartHeader(doc, "Phần I. (3,0 điểm) Câu trắc nghiệm nhiều phương án lựa chọn.");
                InsertTextLine(doc, $"Thí sinh trả lời từ câu 1 đến câu {srcData.Part1.Count}. Mỗi câu hỏi thí sinh chỉ chọn 1 phương án.", false, true);

                // The part's list is copied so shuffling never reorders srcData itself, which
                // later versions reuse.
                List<QuestionBlock> p1Shuffled = new List<QuestionBlock>(srcData.Part1);
                if (kieuTron == 1 || kieuTron == 2) Shuffle(p1Shuffled, rnd);

                for (int i = 0; i < p1Shuffled.Count; i++)
                {
                    // Start of this question's output, later passed to CleanExtraEmptyLines to
                    // tidy only what this question added.
                    int startCursor = doc.Content.End - 1;

                    // COPY VÀO RAM
                    Word.Range pasteRange = CopyViaRAM(doc, srcDoc, p1Shuffled[i].StartPos, p1Shuffled[i].EndPos);

                    // Xác định bố cục đáp án (số cột bảng, chuyển bảng thành văn bản)
                    int layout = 1;
                    // Tables are walked from last to first because ConvertToText removes a table
                    // from the collection and would shift the indexes of later ones. A table
                    // holding option labels sets the layout to its column count and becomes one
                    // paragraph per cell.
                    for (int w = pasteRange.Tables.Count; w >= 1; w--)
                    {
                        try
                        {
                            if (Regex.IsMatch(pasteRange.Tables[w].Range.Text, @"[ABCD][\.\)]")) {
                                layout = pasteRange.Tables[w].Columns.Count;
                                pasteRange.Tables[w].ConvertToText(Word.WdTableFieldSeparator.wdSeparateByParagraphs, Type.Missing);
                            }
                        }
                        catch { }
                    }

                    // With no option table, a paragraph holding four labels such as "A. 1  B. 2
                    // C. 3  D. 4" gives layout 4, and one holding two labels gives layout 2.
                    if (layout == 1)
                    {
                        foreach (Word.Paragraph para in pasteRange.Paragraphs)
                        {
                            int ansCount = Regex.Matches(para.Range.Text, @"[A-D][\.\)]").Count;
                            if (ansCount == 4) { layout = 4; break; }
                            if (ansCount == 2) { layout = 2; break; }
                        }
                    }

                    object replaceAll = Word.WdReplace.wdReplaceAll;
                    Word.Find find = pasteRange.Duplicate.Find;
                    find.ClearFormatting();
                    find.Replacement.ClearFormatting();

                    find.MatchWildcards = true;
                    // These wildcard replaces put a paragraph break before each option label
                    // preceded by a space or tab, so every option starts its own paragraph and can
                    // be found below.
                    find.Text = @"([ ^t])([A-D][\.\)])";
                    find.Replacement.Text = "^p\\2";
                    find.Execute(FindText: find.Text, Replace: replaceAll);

                    find.Text = @"([!^13])([ ])([A-D][\.\)])";
                    find.Replacement.Text = "\\1^p\\3";
                    find.Execute(FindText: find.Text, Replace: replaceAll);

                    // The inserted paragraph marks lengthen the text, so the range end is moved
                    // back out to the document end before scanning.
                    pasteRange.End = doc.Content.End - 1;
                    List<Word.Paragraph> paraList = new List<Word.Paragraph>();
                    foreach (Word.Paragraph p in pasteRange.Paragraphs)
                    {
                        if (Regex.IsMatch(p.Range.Text.Trim(), @"^[A-D][\.:\)]", RegexOptions.IgnoreCase)) paraList.Add(p);
                    }

                    if (paraList.Count >= 4)
                    {
                        // Only the last four label-led paragraphs count as options; an earlier
                        // paragraph that happens to start with "A." stays part of the stem.
                        Word.Paragraph[] ansParas = new[] { paraList[paraList.Count - 4], paraList[paraList.Count - 3], paraList[paraList.Count - 2], paraList[paraList.Count - 1] };

                        // The correct option is the first of the four, in original order,
                        // containing highlighted text or red font; -1 means none was marked.
                        int correctIdx = -1;
                        for (int a = 0; a < 4; a++)
                        {
                            Word.Find f = ansParas[a].Range.Duplicate.Find;
                            f.ClearFormatting(); f.Highlight = 1;
                            if (f.Execute()) { correctIdx = a; break; }

                            f.ClearFormatting(); f.Font.Color = Word.WdColor.wdColorRed;
                            if (f.Execute()) { correctIdx = a; break; }
                        }

                        int stemEnd = pasteRange.Start;
                        int[] ansStart = new int[] { ansParas[0].Range.Start, ansParas[1].Range.Start, ansParas[2].Range.Start, ansParas[3].Range.Start };
                        // Each option ends where the next begins, and the last ends at the pasted
                        // block's end, so any trailing text after D goes with option D.
                        int[] ansEnd = new int[] { ansStart[1], ansStart[2], ansStart[3], pasteRange.End };

                        if (ansStart[0] > stemEnd)
                        {
                            // The stem is copied from the new document into itself so it comes out
                            // ahead of the reordered options.
                            Word.Range stemRange = CopyViaRAM(doc, doc, stemEnd, ansStart[0]);
                            CleanPastedQuestion(stemRange, $"Câu {i + 1}: "); // CHỈ chèn số câu
                        }

                        // mapping[ai] is the original option placed at new position ai.
                        List<int> mapping = new List<int> { 0, 1, 2, 3 };
                        if (kieuTron == 1 || kieuTron == 3) Shuffle(mapping, rnd);

                        string[] newLabels = new[] { "A", "B", "C", "D" };
                        Word.Range qCleanedRange = doc.Range(doc.Content.End - 1, doc.Content.End - 1);

                        for (int ai = 0; ai < 4; ai++)
                        {
                            int origIdx = mapping[ai];

                            // COPY VÀO RAM
                            Word.Range ansRange = CopyViaRAM(doc, doc, ansStart[origIdx], ansEnd[origIdx]);
                            // Resetting the highlight and color hides the correct-answer marking
                            // in the printed exam.
                            ansRange.HighlightColorIndex = Word.WdColorIndex.wdAuto;
                            ansRange.Font.ColorIndex = Word.WdColorIndex.wdAuto;

                            Word.Range firstPara = ansRange.Paragraphs[1].Range;
                            // Only the first ten characters are searched for the label letter, and
                            // the first A–D letter found, either case, becomes the new label.
                            for (int c = 1; c <= Math.Min(10, firstPara.Characters.Count); c++)
                            {
                                string charStr = firstPara.Characters[c].Text.ToUpper();
                                if (charStr == "A" || charStr == "B" || charStr == "C" || charStr == "D")
                                {
                                    firstPara.Characters[c].Text = newLabels[ai];
                                    break;
                                }
                            }
                        }
                        if (correctIdx != -1)
                        {
                            // With mapping {2, 0, 3, 1} and original correct option 0, IndexOf
                            // gives 1, so the key is "B".
                            int newPos = mapping.IndexOf(correctIdx);
                            keyP1.Add(newLabels[newPos]);
                        }
                        else keyP1.Add("");

                        // The original pasted block is removed once its stem and options have been
                        // re-copied in their new order.
                        pasteRange.Delete();
                        CleanExtraEmptyLines(doc, startCursor);

                        if (layout == 2 || layout == 4)
                        {
                            try
                            {
                                // Formats the text from the point recorded before the options were
                                // copied to the end, that is the reordered options, into 2 or 4
                                // columns.
                                Word.Range qToFormat = doc.Range(qCleanedRange.Start, doc.Content.End - 1);
                                ProcessSplitColumns(qToFormat, layout);
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        // Fewer than four options found: the question is kept as pasted and gets
                        // an empty key.
                        CleanPastedQuestion(pasteRange, $"Câu {i + 1}: ");
                        keyP1.Add("");
                        CleanExtraEmptyLines(doc, startCursor);
                    }
                }
            }

            // --- XỬ LÝ PHẦN II ---
            if (srcData.Part2.Count > 0)
            {
                InsertPartHeader(doc, "Phần II. (4,0 điểm) Câu hỏi trắc nghiệm đúng sai.");
                InsertTextLine(doc, $"Thí sinh trả lời từ câu {srcData.Part1.Count + 1} đến câu {srcData.Part1.Count + srcData.Part2.Count}. Trong mỗi ý a), b), c), d) ở mỗi câu thí sinh chọn đúng hoặc sai.", false, true);

                List<QuestionBlock> p2Shuffled = new List<QuestionBlock>(srcData.Part2);
                if (kieuTron == 1 || kieuTron == 2) Shuffle(p2Shuffled, rnd);

                for (int i = 0; i < p2Shuffled.Count; i++)
                {
                    int startCursor = doc.Content.End - 1;

                    // Options and marks are read straight from the source document here, not from
                    // a pasted copy as in Part I.
                    Word.Range srcQ = srcDoc.Range(p2Shuffled[i].StartPos, p2Shuffled[i].EndPos);
                    List<Word.Paragraph> ansParas = new List<Word.Paragraph>();
                    // IgnoreCase lets "A)" count as well as "a)".
                    foreach (Word.Paragraph p in srcQ.Paragraphs) if (Regex.IsMatch(p.Range.Text.Trim(), @"^[a-d][\.:\)]", RegexOptions.IgnoreCase)) ansParas.Add(p);

                    if (ansParas.Count >= 4)
                    {
                        Word.Paragraph[] paras = new[] { ansParas[ansParas.Count - 4], ansParas[ansParas.Count - 3], ansParas[ansParas.Count - 2], ansParas[ansParas.Count - 1] };
                        // Every statement defaults to "S" and becomes "Đ" when its paragraph holds
                        // highlighted or red text.
                        string[] baseKeys = new[] { "S", "S", "S", "S" };
                        for (int a = 0; a < 4; a++)
                        {
                            Word.Find f = paras[a].Range.Duplicate.Find;
                            f.ClearFormatting(); f.Highlight = 1;
                            if (f.Execute()) baseKeys[a] = "Đ";
                            else
                            {
                                f.ClearFormatting(); f.Font.Color = Word.WdColor.wdColorRed;
                                if (f.Execute()) baseKeys[a] = "Đ";
                            }
                        }

                        int stemEnd = srcQ.Start;
                        int[] ansStart = new int[] { paras[0].Range.Start, paras[1].Range.Start, paras[2].Range.Start, paras[3].Range.Start };
                        int[] ansEnd = new int[] { ansStart[1], ansStart[2], ansStart[3], srcQ.End };

                        if (ansStart[0] > stemEnd)
                        {
                            // Stem and options are copied from the source document, so the options
                            // land in the new order without a later delete.
                            Word.Range stemRange = CopyViaRAM(doc, srcDoc, stemEnd, ansStart[0]);
                            CleanPastedQuestion(stemRange, $"Câu {srcData.Part1.Count + i + 1}: ");
                        }

                        List<int> mapping = new List<int> { 0, 1, 2, 3 };
                        if (kieuTron == 1 || kieuTron == 3) Shuffle(mapping, rnd);

                        string[] newLabels = new[] { "a", "b", "c", "d" };
                        for (int ai = 0; ai < 4; ai++)
                        {
                            int origIdx = mapping[ai];

                            // COPY VÀO RAM để dán chính xác lên cùng 1 văn bản
                            Word.Range ansRange = CopyViaRAM(doc, srcDoc, ansStart[origIdx], ansEnd[origIdx]);
                            ansRange.HighlightColorIndex = Word.WdColorIndex.wdAuto;
                            ansRange.Font.ColorIndex = Word.WdColorIndex.wdAuto;

                            Word.Range firstPara = ansRange.Paragraphs[1].Range;
                            for (int c = 1; c <= Math.Min(10, firstPara.Characters.Count); c++)
                            {
                                string charStr = firstPara.Characters[c].Text.ToLower();
                                if (charStr == "a" || charStr == "b" || charStr == "c" || charStr == "d")
                                {
                                    firstPara.Characters[c].Text = newLabels[ai];
                                    break;
                                }
                            }
                        }
                        string[] newKeys = new string[4];
                        // With mapping {1, 3, 0, 2} and base keys Đ|S|S|Đ, the new keys are
                        // S|Đ|Đ|S.
                        for (int a = 0; a < 4; a++) newKeys[a] = baseKeys[mapping[a]];
                        keyP2.Add(string.Join("|", newKeys));
                    }
                    else
                    {
                        // Copy vào RAM rồi Paste thay vì dùng Duplicate gây hỏng Table Tracked Change
                        Word.Range rngCopy = CopyViaRAM(doc, srcDoc, p2Shuffled[i].StartPos, p2Shuffled[i].EndPos);
                        CleanPastedQuestion(rngCopy, $"Câu {srcData.Part1.Count + i + 1}: ");
                        // A question without four statements keeps its text and gets an all-false
                        // key.
                        keyP2.Add("S|S|S|S");
                    }
                    CleanExtraEmptyLines(doc, startCursor);
                }
            }

            // --- XỬ LÝ PHẦN III ---
            if (srcData.Part3.Count > 0)
            {
                InsertPartHeader(doc, "Phần III. (3,0 điểm) Câu hỏi trắc nghiệm trả lời ngắn");
                int startQ3 = srcData.Part1.Count + srcData.Part2.Count + 1;
                int endQ3 = srcData.Part1.Count + srcData.Part2.Count + srcData.Part3.Count;
                InsertTextLine(doc, $"Thí sinh trả lời câu {startQ3} đến câu {endQ3}, hãy viết kết quả vào bài làm mà không cần trình bày lời giải chi tiết.", false, true);

                List<QuestionBlock> p3Shuffled = new List<QuestionBlock>(srcData.Part3);
                if (kieuTron == 1 || kieuTron == 2) Shuffle(p3Shuffled, rnd);

                for (int i = 0; i < p3Shuffled.Count; i++)
                {
                    int startCursor = doc.Content.End - 1;

                    Word.Range srcQ = srcDoc.Range(p3Shuffled[i].StartPos, p3Shuffled[i].EndPos);
                    string extractedKey = "";

                    // When Execute succeeds the Find's range shrinks to the match, so Parent.Text
                    // is the first highlighted run, or failing that the first red run.
                    Word.Find findHl = srcQ.Duplicate.Find;
                    findHl.ClearFormatting(); findHl.Highlight = 1;
                    if (findHl.Execute())
                    {
                        extractedKey = (string)findHl.Parent.Text;
                    }
                    else
                    {
                        Word.Find findRed = srcQ.Duplicate.Find;
                        findRed.ClearFormatting(); findRed.Font.Color = Word.WdColor.wdColorRed;
                        if (findRed.Execute())
                        {
                            extractedKey = (string)findRed.Parent.Text;
                        }
                    }

                    // Paragraph marks and table cell end marks are removed so the key is just the
                    // answer text.
                    extractedKey = extractedKey.Replace("\r", "").Replace("\a", "").Trim();
                    keyP3.Add(extractedKey);

                    // Copy vào RAM
                    Word.Range qRange = CopyViaRAM(doc, srcDoc, p3Shuffled[i].StartPos, p3Shuffled[i].EndPos);

                    // All highlighted and red text in the copy is replaced with nothing, removing
                    // the answer from the printed question; only the first such run became the
                    // key.
                    Word.Find f = qRange.Duplicate.Find;
                    f.ClearFormatting(); f.Highlight = 1;
                    f.Replacement.ClearFormatting(); f.Replacement.Text = "";
                    f.Execute(Replace: Word.WdReplace.wdReplaceAll);

                    Word.Find f2 = qRange.Duplicate.Find;
                    f2.ClearFormatting(); f2.Font.Color = Word.WdColor.wdColorRed;
                    f2.Replacement.ClearFormatting(); f2.Replacement.Text = "";
                    f2.Execute(Replace: Word.WdReplace.wdReplaceAll);

                    CleanPastedQuestion(qRange, $"Câu {startQ3 + i}: ");
                    CleanExtraEmptyLines(doc, startCursor);
                }
            }

            // --- XỬ LÝ PHẦN IV ---
            if (srcData.Part4.Count > 0)
            {
                InsertPartHeader(doc, "PHẦN IV. Tự luận.");
                List<QuestionBlock> p4Shuffled = new List<QuestionBlock>(srcData.Part4);
                if (kieuTron == 1 || kieuTron == 2) Shuffle(p4Shuffled, rnd);

                for (int i = 0; i < p4Shuffled.Count; i++)
                {
                    int startCursor = doc.Content.End - 1;
                    Word.Range qRange = CopyViaRAM(doc, srcDoc, p4Shuffled[i].StartPos, p4Shuffled[i].EndPos);

                    // Essay questions are numbered from 1 again and have no key entry.
                    CleanPastedQuestion(qRange, $"Câu {i + 1}: ");

                    qRange.HighlightColorIndex = Word.WdColorIndex.wdAuto;
                    qRange.Font.ColorIndex = Word.WdColorIndex.wdAuto;

                    CleanExtraEmptyLines(doc, startCursor);
                }
            }

            CreateEndOfExamSignature(doc);
            // The key page is built before saving so it is part of the same file.
            CreateAnswerKeyPage(doc, maDe, keyP1, keyP2, keyP3);

            // Each character not allowed in a file name splits the title and the pieces are joined
            // with "_", so "Đề: Toán/12" becomes "Đề_ Toán_12".
            string safeName = string.Join("_", tieuDe.Split(Path.GetInvalidFileNameChars()));
            string savePath = Path.Combine(thuMucLuu, $"{safeName} - Ma de {maDe}.docx");

            // The new document is closed even when the save fails, so it does not stay open in Word.
            try { doc.SaveAs2(savePath); }
            finally { doc.Close(Word.WdSaveOptions.wdDoNotSaveChanges); }

            // The same key lists that fed the key page are returned for use by the caller.
            return new ExamKeyData { MaDe = maDe, KeyP1 = keyP1, KeyP2 = keyP2, KeyP3 = keyP3 };
        }
    }
}
