using Microsoft.Office.Interop.Word;
using Microsoft.Office.Tools.Ribbon;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace WordAddIn2
{
    public partial class Ribbon1
    {
        private void btnTronDe_Click(object sender, RibbonControlEventArgs e)
        {
            if (!IsLicenseValid()) return;
            TronDeThi();
        }

        private void TronDeThi()
        {
            using FormTronDe frm = new FormTronDe();
            if (frm.ShowDialog() != DialogResult.OK) return;

            Document doc = Globals.ThisAddIn.Application.ActiveDocument;

            try
            {
                // 1. Get raw file bytes
                byte[] currentDocumentBytes = null;
                // The Guid keeps concurrent runs from sharing a temp file; this path is used only
                // when the document has no file on disk.
                string currentDocumentPath = Path.Combine(Path.GetTempPath(), $"Exam_Source_{Guid.NewGuid()}.docx");

                // Read from the saved file directly if the document has a path on disk
                if (!string.IsNullOrEmpty(doc.Path) && File.Exists(doc.FullName))
                {
                    if (!doc.Saved)
                    {
                        // A failed save stops the mix with its error, so no exam is made from bytes
                        // older than what is on screen.
                        doc.Save(); // Ensure latest changes are saved to file
                    }
                    // Word keeps the open document's file open, so the read must allow shared
                    // read/write access or it fails.
                    using (FileStream fs = new FileStream(doc.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (MemoryStream ms = new MemoryStream())
                    {
                        fs.CopyTo(ms);
                        currentDocumentBytes = ms.ToArray();
                    }
                }
                else
                {
                    // Document is unsaved, save a copy of its content to a temp file and read it
                    // back. SaveAs2 on doc itself would rename the open document to the temp file
                    // and keep that file locked; the closed copy leaves both free.
                    Document copy = Globals.ThisAddIn.Application.Documents.Add();
                    copy.Content.FormattedText = doc.Content.FormattedText;
                    copy.SaveAs2(currentDocumentPath, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    copy.Close(WdSaveOptions.wdDoNotSaveChanges);
                    currentDocumentBytes = File.ReadAllBytes(currentDocumentPath);
                    try { File.Delete(currentDocumentPath); } catch { }
                }

                if (currentDocumentBytes == null || currentDocumentBytes.Length == 0)
                {
                    MessageBox.Show("Không thể đọc nội dung file đề gốc. Vui lòng lưu file tài liệu trước khi trộn!", "Lỗi");
                    return;
                }

                // 2. Parse the document bytes into parts and questions
                ExamOpenXmlMixer.ParsedExam parsedExam = ExamOpenXmlMixer.ParseDocxExam(currentDocumentBytes);

                // Stop before any file is written when nothing was parsed as a question.
                if (parsedExam.TotalQuestions == 0)
                {
                    MessageBox.Show("Không tìm thấy câu hỏi!\nĐảm bảo các câu bắt đầu bằng 'Câu 1.', 'Câu 2:'...", "Lỗi định dạng");
                    return;
                }

                // A part absent from the document reports 0 questions.
                int count1 = parsedExam.Parts.FirstOrDefault(p => p.PartNumber == 1)?.Questions.Count ?? 0;
                int count2 = parsedExam.Parts.FirstOrDefault(p => p.PartNumber == 2)?.Questions.Count ?? 0;
                int count3 = parsedExam.Parts.FirstOrDefault(p => p.PartNumber == 3)?.Questions.Count ?? 0;
                int count4 = parsedExam.Parts.FirstOrDefault(p => p.PartNumber == 4)?.Questions.Count ?? 0;

                // 3. Shuffle and generate the exam files
                ExamOpenXmlMixer.ShuffleAndGenerateAllExams(
                    currentDocumentBytes,
                    parsedExam,
                    frm.SoLuongDe,
                    frm.KieuTron,
                    frm.SoGD,
                    frm.Truong,
                    frm.TieuDe,
                    frm.MonThi,
                    frm.NamHoc,
                    frm.ThoiGian,
                    frm.ThuMucLuu,
                    frm.ChenTieuDe
                );

                // 4. Announce and open output folder
                MessageBox.Show($"Hoàn tất Trộn {frm.SoLuongDe} mã đề thi SIÊU TỐC (Engine OpenXML)!\n\n" +
                                $"- Đã phân tích: {parsedExam.TotalQuestions} câu hỏi\n" +
                                $"  + Phần I: {count1} câu\n  + Phần II: {count2} câu\n  + Phần III: {count3} câu\n  + Phần IV: {count4} câu\n\n" +
                                $"Các file đã được lưu tại:\n{frm.ThuMucLuu}",
                                "Thành công", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

                // The folder path is quoted so paths with spaces reach Explorer as one argument.
                System.Diagnostics.Process.Start("explorer.exe", "\"" + frm.ThuMucLuu + "\"");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi trộn đề OpenXML: " + ex.Message, "Lỗi hệ thống");
            }
        }

        private ExamData ParseExamDocument_EngineRAM(Document doc)
        {
            ExamData data = new ExamData();
            // Questions before any part header go to part 1.
            int currentPart = 1;
            QuestionBlock currentQ = null;

            foreach (Paragraph p in doc.Paragraphs)
            {
                // Range.Text ends with the paragraph mark, which Trim removes. FormC normalization
                // lets decomposed Vietnamese letters still match "PHẦN" and "Câu".
                string text = p.Range.Text.Normalize(System.Text.NormalizationForm.FormC).Trim();
                if (string.IsNullOrEmpty(text)) continue;

                // 1. Part Header Detection
                Match partMatch = Regex.Match(text, @"^\W*PHẦN\s+(IV|III|II|I|V|\d+)(?:[\.:]|\W|$)", RegexOptions.IgnoreCase);
                if (partMatch.Success)
                {
                    // A part header closes the open question so its range stops before the header.
                    if (currentQ != null) { SaveQuestionToPart(data, currentPart, currentQ); currentQ = null; }
                    string pStr = partMatch.Groups[1].Value.ToUpper();
                    // "V" or a number above 4 leaves currentPart unchanged, so the following
                    // questions stay in the previous part.
                    if (pStr == "I" || pStr == "1") currentPart = 1;
                    else if (pStr == "II" || pStr == "2") currentPart = 2;
                    else if (pStr == "III" || pStr == "3") currentPart = 3;
                    else if (pStr == "IV" || pStr == "4") currentPart = 4;
                }
                // 2. Question Start Detection
                else if (Regex.IsMatch(text, @"^\W*(?:Câu|Bài)\s+\d+(?:[\.:]|\W|$)", RegexOptions.IgnoreCase))
                {
                    if (currentQ != null) SaveQuestionToPart(data, currentPart, currentQ);

                    currentQ = new QuestionBlock();
                    currentQ.StartPos = p.Range.Start;
                    currentQ.EndPos = p.Range.End;
                }
                // 3. Append to current question paragraphs
                else if (currentQ != null)
                {
                    // Continuation paragraphs extend the question to their end; blank paragraphs
                    // only end up inside a question when a later text paragraph follows them.
                    currentQ.EndPos = p.Range.End;
                }
            }

            if (currentQ != null) SaveQuestionToPart(data, currentPart, currentQ);

            // Extract answers
            ExtractAllAnswers(doc, data);

            return data;
        }

        private void SaveQuestionToPart(ExamData data, int part, QuestionBlock q)
        {
            // Any part other than 1 to 3 lands in Part4.
            if (part == 1) data.Part1.Add(q);
            else if (part == 2) data.Part2.Add(q);
            else if (part == 3) data.Part3.Add(q);
            else data.Part4.Add(q);
        }

        private void ExtractAllAnswers(Document doc, ExamData data)
        {
            // Phần 1: Trắc nghiệm 4 lựa chọn (tô sáng hoặc chữ đỏ)
            foreach (var q in data.Part1)
            {
                Range qRng = doc.Range(q.StartPos, q.EndPos);
                foreach (string opt in new[] { "A", "B", "C", "D" })
                {
                    // Find runs on a duplicate so that qRng keeps the whole question; a successful
                    // Execute narrows f.Parent to the match.
                    Find f = qRng.Duplicate.Find;
                    f.ClearFormatting();
                    // The wildcard matches the letter at the start of a word followed by '.', ':'
                    // or ')', e.g. "B." or "B)" but not the "C." of "ABC.". Only the first such
                    // match inside the question is checked.
                    f.Text = "<" + opt + @"[\.:)]";
                    f.MatchWildcards = true;

                    if (f.Execute())
                    {
                        Range hRng = qRng.Duplicate;
                        hRng.Start = f.Parent.Start;
                        hRng.End = f.Parent.End;

                        // Only the matched marker such as "B." is tested for highlight or red, not
                        // the option text after it.
                        if (hRng.HighlightColorIndex != WdColorIndex.wdNoHighlight || hRng.Font.Color == WdColor.wdColorRed)
                        {
                            q.CorrectAnswer = opt;
                            // The first marked option wins, so later marked options are ignored.
                            break;
                        }
                    }
                }
            }

            // Phần 2: Đúng/Sai 4 ý (tô sáng hoặc chữ đỏ)
            foreach (var q in data.Part2)
            {
                // Statements default to "S", so an unmatched or unmarked letter counts as false.
                string[] ansArr = new[] { "S", "S", "S", "S" };
                string[] opts = new[] { "a", "b", "c", "d" };
                Range qRng = doc.Range(q.StartPos, q.EndPos);

                for (int i = 0; i < 4; i++)
                {
                    Find f = qRng.Duplicate.Find;
                    f.ClearFormatting();
                    // As in Part I, the letter must start a word, so "ba." in the stem is skipped.
                    f.Text = "<" + opts[i] + @"[\.:)]";
                    f.MatchWildcards = true;

                    if (f.Execute())
                    {
                        Range hRng = qRng.Duplicate;
                        hRng.Start = f.Parent.Start;
                        hRng.End = f.Parent.End;

                        if (hRng.HighlightColorIndex != WdColorIndex.wdNoHighlight || hRng.Font.Color == WdColor.wdColorRed)
                        {
                            ansArr[i] = "Đ";
                        }
                    }
                }
                // Always four entries in a, b, c, d order, e.g. "Đ|S|Đ|S".
                q.CorrectAnswer = string.Join("|", ansArr);
            }

            // Phần 3: Trả lời ngắn (đoạn tô sáng hoặc chữ đỏ chứa đáp án)
            foreach (var q in data.Part3)
            {
                Range qRng = doc.Range(q.StartPos, q.EndPos);
                Find f = qRng.Duplicate.Find;
                f.ClearFormatting();
                // Highlight = 1 searches for any highlighted text; only the first highlighted run
                // in the question becomes the answer.
                f.Highlight = 1;

                if (f.Execute())
                {
                    Range hRng = qRng.Duplicate;
                    hRng.Start = f.Parent.Start;
                    hRng.End = f.Parent.End;
                    q.CorrectAnswer = hRng.Text.Trim();
                }
                else
                {
                    // ClearFormatting also drops the highlight condition, so red text is tried
                    // only when nothing is highlighted.
                    f.ClearFormatting();
                    f.Font.Color = WdColor.wdColorRed;
                    if (f.Execute())
                    {
                        Range hRng = qRng.Duplicate;
                        hRng.Start = f.Parent.Start;
                        hRng.End = f.Parent.End;
                        q.CorrectAnswer = hRng.Text.Trim();
                    }
                }
            }
        }
    }
}
