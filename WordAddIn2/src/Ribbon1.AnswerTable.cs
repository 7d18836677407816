/*
 * Reads the answer key out of the active Word exam and appends answer tables at the end of the
 * document. A background license check can also unlock the ribbon. Each question is found by its
 * "Câu n." marker. Within it, the first yellow highlight (or red text when there is none) marks
 * the answer, and its position is mapped to an option label. The click handler checks the license,
 * asks for the three part sizes, and scans all parts before anything is inserted. It then appends
 * a heading and table for each non-empty part with screen updating off. Part 1 covers questions
 * 1..n1, part 2 covers n1+1..n1+n2, and part 3 follows.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Http;
using System.Windows.Forms;
using Microsoft.Office.Tools.Ribbon;
using Word = Microsoft.Office.Interop.Word;
using Microsoft.Win32;
using System.Management;
using System.Globalization;

namespace WordAddIn2
{
    public partial class Ribbon1
    {
        /// <summary>
        /// Returns one entry per question from start to start+count-1: "A"–"D", or "" when the
        /// question is not found or nothing is marked. For example, start 1 and count 12 scans
        /// questions 1 to 12.
        /// </summary>
        private List<string> QuetDapAnPhan1(Word.Document doc, int start, int count)
        {
            List<string> list = new List<string>();
            for (int i = start; i < start + count; i++)
            {
                Word.Range qRange = GetRangeOfQuestion(doc, i);
                // The empty entry keeps list positions aligned with question numbers, so table
                // column i still shows question i.
                if (qRange == null) { list.Add(""); continue; }
                string foundAns = "";
                string[] labels = { "A", "B", "C", "D" };
                int[] pos = { -1, -1, -1, -1 };

                // 1. Tìm vị trí các nhãn A, B, C, D
                for (int k = 0; k < 4; k++)
                {
                    Word.Range rSkip = qRange.Duplicate;
                    Word.Find fSkip = rSkip.Find;
                    fSkip.ClearFormatting(); fSkip.MatchWildcards = true;
                    fSkip.Text = labels[k] + @"[\.:\)]";
                    // Each match moves rSkip forward, and the loop keeps overwriting pos[k]. It
                    // ends holding the last "A." / "A:" / "A)" that starts before the question
                    // ends, or -1 if there is none.
                    while (fSkip.Execute() && rSkip.Start < qRange.End) { pos[k] = rSkip.Start; }
                }

                // 2. Tô vàng
                int foundPos = -1;
                Word.Range rHigh = qRange.Duplicate;
                Word.Find fHigh = rHigh.Find;
                fHigh.ClearFormatting(); fHigh.Highlight = 1;
                // A highlight before the A label, such as one in the question stem, is skipped.
                // When no A label exists, the first highlight anywhere in the question counts.
                while (fHigh.Execute() && rHigh.Start < qRange.End) { if (pos[0] == -1 || rHigh.Start >= pos[0]) { foundPos = rHigh.Start; break; } }

                // 3. Chữ màu đỏ
                if (foundPos == -1)
                {
                    // Red text is searched only when no usable highlight was found, so a highlight
                    // always wins over red.
                    Word.Range rRedS = qRange.Duplicate;
                    Word.Find fRedS = rRedS.Find;
                    fRedS.ClearFormatting(); fRedS.Font.Color = Word.WdColor.wdColorRed;
                    while (fRedS.Execute() && rRedS.Start < qRange.End) { if (pos[0] == -1 || rRedS.Start >= pos[0]) { foundPos = rRedS.Start; break; } }
                }

                if (foundPos != -1)
                {
                    // Checking from D down picks the last label at or before the marked run. With
                    // A at 100, B at 120, C at 140 and D at 160, a highlight at 145 gives "C". A
                    // mark before every label leaves "".
                    if (pos[3] != -1 && foundPos >= pos[3]) foundAns = "D";
                    else if (pos[2] != -1 && foundPos >= pos[2]) foundAns = "C";
                    else if (pos[1] != -1 && foundPos >= pos[1]) foundAns = "B";
                    else if (pos[0] != -1 && foundPos >= pos[0]) foundAns = "A";
                }
                list.Add(foundAns);
            }
            return list;
        }

        /// <summary>
        /// Unlike part 1, end is inclusive here. Each question yields four entries for items a–d.
        /// Each entry defaults to "S" and becomes "Đ" when its zone holds a highlight or red text.
        /// A missing question gives "S" four times.
        /// </summary>
        private List<string[]> QuetDapAnPhan2(Word.Document doc, int start, int end)
        {
            List<string[]> list = new List<string[]>();
            for (int i = start; i <= end; i++)
            {
                string[] rowAns = { "S", "S", "S", "S" };
                Word.Range qRange = GetRangeOfQuestion(doc, i);
                if (qRange != null)
                {
                    if (CheckHighlightInZone(qRange, "a", "b")) rowAns[0] = "Đ";
                    if (CheckHighlightInZone(qRange, "b", "c")) rowAns[1] = "Đ";
                    if (CheckHighlightInZone(qRange, "c", "d")) rowAns[2] = "Đ";
                    // There is normally no "e" label, so the d zone runs to the end of the
                    // question.
                    if (CheckHighlightInZone(qRange, "d", "e")) rowAns[3] = "Đ";
                }
                list.Add(rowAns);
            }
            return list;
        }

        /// <summary>
        /// Takes the text of the first highlighted run in each question, or else the first red run.
        /// There is no position limit, so a mark in the stem is also read. The end bound is
        /// inclusive.
        /// </summary>
        private List<string> QuetDapAnPhan3(Word.Document doc, int start, int end)
        {
            List<string> list = new List<string>();
            for (int i = start; i <= end; i++)
            {
                string raw = "";
                Word.Range qRange = GetRangeOfQuestion(doc, i);
                if (qRange != null)
                {
                    Word.Range rH = qRange.Duplicate;
                    Word.Find fH = rH.Find; fH.ClearFormatting(); fH.Highlight = 1;
                    if (fH.Execute()) { raw = rH.Text; }
                    else
                    {
                        Word.Range rR = qRange.Duplicate;
                        Word.Find fR = rR.Find; fR.ClearFormatting(); fR.Font.Color = Word.WdColor.wdColorRed;
                        if (fR.Execute()) raw = rR.Text;
                    }
                }

                if (!string.IsNullOrEmpty(raw))
                {
                    // Drops paragraph marks and Word's end-of-cell character, so a raw ": 2,5\r"
                    // becomes ": 2,5" before the separator is stripped.
                    raw = raw.Replace("\r", "").Replace("\x07", "").Trim();
                    // Only one leading separator is removed, so ": 2,5" gives "2,5".
                    if (raw.StartsWith(":") || raw.StartsWith(".") || raw.StartsWith(")"))
                        raw = raw.Substring(1).Trim();
                }
                list.Add(raw);
            }
            return list;
        }

        /// <summary>
        /// Returns true when the text from the startLabel item to the next endLabel item contains a
        /// highlight or red text. Labels match in either case, and any exception gives false.
        /// </summary>
        private bool CheckHighlightInZone(Word.Range rngScope, string startLabel, string endLabel)
        {
            try
            {
                Word.Range rStart = rngScope.Duplicate;
                Word.Find fStart = rStart.Find;
                fStart.ClearFormatting(); fStart.MatchWildcards = true;
                // For "a" the wildcard becomes "[Aa][\.:\)]", so "a.", "A:" and "a)" all match.
                fStart.Text = "[" + startLabel.ToUpper() + startLabel.ToLower() + "][\\.:\\)]";

                // A label counts only where it opens its paragraph (after spaces or tabs), so "f(c)"
                // or "(c; d)" inside an item's text neither starts nor ends a zone.
                bool OpensParagraph(Word.Range r) => rngScope.Document.Range(r.Paragraphs[1].Range.Start, r.Start).Text.Trim().Length == 0;
                bool found = fStart.Execute();
                while (found && rStart.Start < rngScope.End && !OpensParagraph(rStart)) found = fStart.Execute();
                // If no start label opens a paragraph inside the question, the item cannot be
                // marked, so it is read as false ("S").
                if (!found || rStart.Start >= rngScope.End) return false;
                int idxStart = rStart.Start;

                Word.Range rSearchEnd = rngScope.Duplicate;
                // The end search starts after the start label, so it cannot match the start label
                // itself.
                rSearchEnd.Start = rStart.End;
                Word.Find fEnd = rSearchEnd.Find;
                fEnd.ClearFormatting(); fEnd.MatchWildcards = true;
                fEnd.Text = "[" + endLabel.ToUpper() + endLabel.ToLower() + "][\\.:\\)]";

                found = fEnd.Execute();
                while (found && rSearchEnd.Start < rngScope.End && !OpensParagraph(rSearchEnd)) found = fEnd.Execute();
                // A missing end label makes the zone run to the end of the question.
                int idxEnd = (found && rSearchEnd.Start < rngScope.End) ? rSearchEnd.Start : rngScope.End;
                Word.Range zoneRange = rngScope.Document.Range(idxStart, idxEnd);

                Word.Range rH = zoneRange.Duplicate;
                Word.Find fH = rH.Find;
                fH.ClearFormatting(); fH.Highlight = 1;
                if (fH.Execute()) return true;

                Word.Range rR = zoneRange.Duplicate;
                Word.Find fR = rR.Find;
                fR.ClearFormatting(); fR.Font.Color = Word.WdColor.wdColorRed;
                if (fR.Execute()) return true;

                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the text from "Câu qNum." or "Câu qNum:" up to the next question's marker, or
        /// null when the marker is absent. "@" repeats the space, so "Câu  3." also matches. The
        /// first match in the document wins.
        /// </summary>
        private Word.Range GetRangeOfQuestion(Word.Document doc, int qNum)
        {
            Word.Range r = doc.Content;
            Word.Find f = r.Find;
            f.ClearFormatting(); f.MatchWildcards = true;
            f.Text = "[Cc]âu @" + qNum + "[.:]";

            if (!f.Execute()) return null;
            int start = r.Start;

            Word.Range r2 = doc.Content;
            // Starting one character later keeps the second search from landing on this question's
            // own marker.
            r2.Start = start + 1;
            Word.Find f2 = r2.Find;
            f2.ClearFormatting(); f2.MatchWildcards = true;
            f2.Text = "[Cc]âu @" + (qNum + 1) + "[.:]";

            // The last question runs to the end of the document, which is why callers scan before
            // any tables are appended.
            int end = f2.Execute() ? r2.Start : doc.Content.End;
            return doc.Range(start, end);
        }

        /// <summary>
        /// Appends the bold title and then the plain subtitle at the current end of the document,
        /// both in 14 pt Times New Roman. Each block re-reads doc.Content so it follows the
        /// previous one.
        /// </summary>
        private void TaoTieuDePhan(Word.Document doc, string title, string subtitle)
        {
            Word.Range rng = doc.Content;
            rng.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
            rng.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphLeft;
            rng.Text = "\n" + title + "\n";
            rng.Font.Bold = 1; rng.Font.Name = "Times New Roman"; rng.Font.Size = 14;
            rng.InsertParagraphAfter();

            Word.Range rng2 = doc.Content;
            rng2.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
            rng2.Text = subtitle + "\n";
            rng2.Font.Bold = 0; rng2.Font.Name = "Times New Roman"; rng2.Font.Size = 14;
            rng2.InsertParagraphAfter();
        }

        /// <summary>
        /// Shared by the three part tables: visible borders, centered 14 pt text, and a table
        /// stretched to the window width.
        /// </summary>
        private void FormatCommonTable(Word.Table tbl)
        {
            tbl.Borders.Enable = 1;
            tbl.Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
            tbl.Range.Font.Name = "Times New Roman"; tbl.Range.Font.Size = 14;
            tbl.Rows.Alignment = Word.WdRowAlignment.wdAlignRowCenter;
            tbl.AutoFitBehavior(Word.WdAutoFitBehavior.wdAutoFitWindow);
        }

        /// <summary>
        /// Builds a two-row table with a label column plus one column per answer. Question numbers
        /// start at 1, matching part 1's scan range.
        /// </summary>
        private void TaoBangPhan1(Word.Document doc, List<string> answers)
        {
            Word.Range rng = doc.Content;
            rng.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
            Word.Table tbl = doc.Tables.Add(rng, 2, answers.Count + 1);
            FormatCommonTable(tbl);
            tbl.Cell(1, 1).Range.Text = "Câu"; tbl.Cell(2, 1).Range.Text = "Đáp án";
            tbl.Cell(1, 1).Range.Font.Bold = 1; tbl.Cell(2, 1).Range.Font.Bold = 1;
            for (int i = 0; i < answers.Count; i++)
            {
                tbl.Cell(1, i + 2).Range.Text = (i + 1).ToString();
                tbl.Cell(1, i + 2).Range.Font.Bold = 1;
                tbl.Cell(2, i + 2).Range.Text = answers[i];
            }
            // The label column is fixed at 60 points after the window autofit.
            tbl.Columns[1].Width = 60;
            // Leaves a paragraph after the table so the next heading is not written into it.
            rng.InsertParagraphAfter();
        }

        /// <summary>
        /// Builds five rows, "Câu" plus a–d. Each answers entry must hold at least four strings.
        /// </summary>
        private void TaoBangPhan2(Word.Document doc, int startNum, List<string[]> answers)
        {
            Word.Range rng = doc.Content;
            rng.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
            Word.Table tbl = doc.Tables.Add(rng, 5, answers.Count + 1);
            FormatCommonTable(tbl);
            tbl.Cell(1, 1).Range.Text = "Câu"; tbl.Cell(2, 1).Range.Text = "a"; tbl.Cell(3, 1).Range.Text = "b";
            tbl.Cell(4, 1).Range.Text = "c"; tbl.Cell(5, 1).Range.Text = "d";
            for (int i = 1; i <= 5; i++) tbl.Cell(i, 1).Range.Font.Bold = 1;

            for (int i = 0; i < answers.Count; i++)
            {
                int col = i + 2;
                // Numbers continue from part 1. With startNum 13, the columns read 13, 14, and so
                // on.
                tbl.Cell(1, col).Range.Text = (startNum + i).ToString();
                tbl.Cell(1, col).Range.Font.Bold = 1;
                for (int j = 0; j < 4; j++) tbl.Cell(j + 2, col).Range.Text = answers[i][j];
            }
            tbl.Columns[1].Width = 60;
            rng.InsertParagraphAfter();
        }

        /// <summary>
        /// Same layout as part 1, but the numbers start at startNum.
        /// </summary>
        private void TaoBangPhan3(Word.Document doc, int startNum, List<string> answers)
        {
            Word.Range rng = doc.Content;
            rng.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
            Word.Table tbl = doc.Tables.Add(rng, 2, answers.Count + 1);
            FormatCommonTable(tbl);
            tbl.Cell(1, 1).Range.Text = "Câu"; tbl.Cell(2, 1).Range.Text = "Đáp án";
            tbl.Cell(1, 1).Range.Font.Bold = 1; tbl.Cell(2, 1).Range.Font.Bold = 1;
            for (int i = 0; i < answers.Count; i++)
            {
                tbl.Cell(1, i + 2).Range.Text = (startNum + i).ToString();
                tbl.Cell(1, i + 2).Range.Font.Bold = 1;
                tbl.Cell(2, i + 2).Range.Text = answers[i];
            }
            tbl.Columns[1].Width = 60;
            rng.InsertParagraphAfter();
        }

        private void btnTaoBangDapAn_Click(object sender, RibbonControlEventArgs e)
        {
            // Table creation only runs while IsLicenseValid returns true.
            if (!IsLicenseValid())
            {
                MessageBox.Show("Tính năng này đang bị khóa.\nVui lòng vào 'Đăng ký sử dụng' để kích hoạt!", "Thông báo bản quyền", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            TaoBangDapAnTN();
        }

        /// <summary>
        /// Cancelling either dialog stops before the document is touched. The first dialog must be
        /// confirmed before the counts are asked for.
        /// </summary>
        private void TaoBangDapAnTN()
        {
            int n1, n2, n3;
            using (FormHuongDan frmHD = new FormHuongDan())
                if (frmHD.ShowDialog() != DialogResult.OK) return;
            using (FormNhapSoLuong frm = new FormNhapSoLuong())
            {
                if (frm.ShowDialog() != DialogResult.OK) return;
                n1 = frm.SoCauP1; n2 = frm.SoCauP2; n3 = frm.SoCauP3;
            }

            Word.Application app = Globals.ThisAddIn.Application;
            // Screen updating is turned off for the many range edits. The finally block turns it
            // back on even when scanning or insertion throws.
            app.ScreenUpdating = false;
            try
            {
                Word.Document doc = app.ActiveDocument;

                // 1. Quét đáp án cả 3 phần trước khi chèn bảng vào cuối tài liệu
                List<string> k1 = QuetDapAnPhan1(doc, 1, n1);
                // With n1=12, n2=4 and n3=6, part 2 scans 13–16 and part 3 scans 17–22. A zero
                // count gives an empty list, and that part's table is skipped.
                List<string[]> k2 = QuetDapAnPhan2(doc, n1 + 1, n1 + n2);
                List<string> k3 = QuetDapAnPhan3(doc, n1 + n2 + 1, n1 + n2 + n3);

                // 2. Tạo tiêu đề và bảng đáp án cho từng phần có câu hỏi
                if (k1.Count > 0)
                {
                    TaoTieuDePhan(doc, "Phần 1 (3,0 điểm). Câu trắc nghiệm nhiều phương án lựa chọn.", "Mỗi câu đúng được 0,25 điểm.");
                    TaoBangPhan1(doc, k1);
                }
                if (k2.Count > 0)
                {
                    TaoTieuDePhan(doc, "Phần 2 (4,0 điểm). Câu hỏi trắc nghiệm đúng sai.", "Mỗi câu 4 ý đúng được 1,0 điểm. (1 ý: 0,1đ; 2 ý: 0,25đ; 3 ý: 0,5đ; 4 ý: 1,0đ)");
                    TaoBangPhan2(doc, n1 + 1, k2);
                }
                if (k3.Count > 0)
                {
                    TaoTieuDePhan(doc, "Phần 3 (3,0 điểm). Câu trắc nghiệm trả lời ngắn.", "Mỗi câu đúng được 0,5 điểm.");
                    TaoBangPhan3(doc, n1 + n2 + 1, k3);
                }

                // Reports the counts entered in the dialog, not the number of answers actually
                // found.
                MessageBox.Show("Đã tạo bảng đáp án ở cuối tài liệu!\n- Phần I: " + n1 + " câu\n- Phần II: " + n2 + " câu\n- Phần III: " + n3 + " câu",
                                "Thành công", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { MessageBox.Show("Lỗi: " + ex.Message); }
            finally { app.ScreenUpdating = true; }
        }

        /// <summary>
        /// Queries the license address, taken from an environment variable or a default, with this
        /// machine's code. A reply starting "OK" is split on "|" into an expiry "dd/MM/yyyy HH:mm"
        /// and an optional plan, which defaults to "VIP". Any other reply changes nothing. Errors,
        /// including a malformed date, are shown in a message box. As an async void method, it
        /// cannot be awaited by callers.
        /// </summary>
        private async void KiemTraKichHoatNgam()
        {
            try
            {
                string machineID = GetMachineCode();
                string urlCheck = (Environment.GetEnvironmentVariable("WORDADDIN2_LICENSE_URL") ?? "https://license.example/macros/exec") + "?action=check&machineId=" + machineID;

                using (WebClient client = new WebClient())
                {
                    client.Encoding = System.Text.Encoding.UTF8;
                    string result = await client.DownloadStringTaskAsync(urlCheck);
                    if (result.Trim().StartsWith("OK"))
                    {
                        string[] parts = result.Trim().Split('|');
                        // An "OK" reply without a "|" throws here and ends in the error message.
                        string expireStr = parts[1];
                        string planStr = parts.Length > 2 ? parts[2] : "VIP";

                        DateTime look = DateTime.ParseExact(expireStr, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
                        RegistryKey k = Registry.CurrentUser.CreateSubKey(REG_PATH);
                        if (k != null)
                        {
                            long binDate = look.ToBinary();
                            k.SetValue("ExpireDate", binDate);
                            k.SetValue("Plan", planStr);
                            // The signature is derived from the stored binary expiry, the machine
                            // code and SECRET_PHRASE. If either value is changed on its own, they
                            // no longer agree.
                            string newSig = GetMd5Hash(binDate.ToString() + machineID + SECRET_PHRASE);
                            k.SetValue("Signature", newSig);
                            k.SetValue("LastRunTime", DateTime.Now.ToBinary());
                            k.Close();
                        }
                        MoKhoaGiaoDien();
                    }
                }
            }
            catch (Exception ex) { MessageBox.Show("Lỗi kiểm tra ngầm: " + ex.Message); }
        }

        /// <summary>
        /// Enables each listed ribbon control that exists. It sets the license label to VIP
        /// whatever plan was stored.
        /// </summary>
        private void MoKhoaGiaoDien()
        {
            if (button1 != null) button1.Enabled = true;
            if (button2 != null) button2.Enabled = true;
            if (button3 != null) button3.Enabled = true;
            if (button4 != null) button4.Enabled = true;
            if (btnXuongDong != null) btnXuongDong.Enabled = true;
            if (btnMathTypeToEq != null) btnMathTypeToEq.Enabled = true;
            if (btnEqToMathType != null) btnEqToMathType.Enabled = true;
            if (btnXoaDongTrang != null) btnXoaDongTrang.Enabled = true;
            if (btnTaoBangDapAn != null) btnTaoBangDapAn.Enabled = true;
            if (btnCanChinh != null) btnCanChinh.Enabled = true;
            if (btnTronDe != null) btnTronDe.Enabled = true;
            if (btnChuyenDangPro != null) btnChuyenDangPro.Enabled = true;
            if (btnDangKy != null) btnDangKy.Label = "Bản quyền: VIP";
        }
    }
}
