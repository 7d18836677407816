namespace WordAddIn2
{
    using System;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;
    using System.Xml.XPath;
    using System.Drawing;
    using Microsoft.Office.Interop.Word;
    using Microsoft.Office.Tools.Ribbon;
    using Office = Microsoft.Office.Core;

    public partial class Ribbon1 : RibbonBase
    {
        private int FormatMarkdown(Microsoft.Office.Interop.Word.Document doc)
        {
            int count = 0;

            // VÒNG LẶP FORMAT
            foreach (Microsoft.Office.Interop.Word.Paragraph myParagraph in doc.Paragraphs)
            {
                // Range.Text includes the paragraph mark, so it ends with \r.
                string origText = myParagraph.Range.Text;
                if (origText.Contains("*"))
                {
                    // ==========================================
                    // BƯỚC 1: XỬ LÝ IN ĐẬM (BOLD)
                    // Tìm cặp ** từ trái sang phải
                    // ==========================================
                    var boldMatches = System.Text.RegularExpressions.Regex.Matches(origText, @"\*\*(.+?)\*\*");
                    // Characters the replacements so far removed before the next match.
                    int removed = 0;
                    foreach (System.Text.RegularExpressions.Match m in boldMatches)
                    {
                        // Matches longer than 200 characters are left as typed, which also keeps
                        // the Find text short.
                        if (m.Value.Length > 200) continue;
                        // Đếm số dấu $ trước điểm bắt đầu
                        int prefixUnescapedDollars = origText.Substring(0, m.Index).Split('$').Length - 1;
                        if (prefixUnescapedDollars % 2 != 0) continue; // Nằm lọt trong $ 
                        if (m.Value.Contains("$")) continue;

                        // CHỈ TÌM KIẾM VÀ THAY THẾ BÊN TRONG ĐOẠN HIỆN TẠI (myParagraph)
                        Range myRange = myParagraph.Range;
                        // Find searches the paragraph as it is now from this match on, so a copy of
                        // the same text skipped earlier inside a formula is not hit first.
                        myRange.Start += m.Index - removed;
                        myRange.Find.Execute(
                            FindText: m.Value,
                            MatchWildcards: false,
                            Forward: true,
                            Wrap: Microsoft.Office.Interop.Word.WdFindWrap.wdFindStop
                        );

                        if (myRange.Find.Found)
                        {
                            // After a hit myRange is the found text. Assigning Text keeps the
                            // range on the new text, so Bold applies only to it.
                            myRange.Text = m.Groups[1].Value; // Xóa dấu sao, giữ chữ
                            myRange.Font.Bold = 1;
                            removed += m.Length - m.Groups[1].Length;
                            count++;
                        }
                    }

                    // ==========================================
                    // BƯỚC 2: XỬ LÝ IN NGHIÊNG (ITALIC)
                    // Sau khi đã xóa xong **, lấy lại văn bản hiện tại của đoạn
                    // ==========================================
                    string textForItalic = myParagraph.Range.Text;
                    // This runs on the re-read text so Index lines up after stars were removed.
                    // The lookarounds stop a star next to another star from matching, so a
                    // leftover "**" is not read as italic.
                    var italicMatches = System.Text.RegularExpressions.Regex.Matches(textForItalic, @"(?<!\*)\*([^*]+)\*(?!\*)");
                    removed = 0;
                    foreach (System.Text.RegularExpressions.Match m in italicMatches)
                    {
                        if (m.Value.Length > 200) continue;
                        // Đếm số dấu $ trước điểm bắt đầu
                        int prefixUnescapedDollars = textForItalic.Substring(0, m.Index).Split('$').Length - 1;
                        if (prefixUnescapedDollars % 2 != 0) continue;
                        if (m.Value.Contains("$")) continue;

                        Range myRange = myParagraph.Range;
                        myRange.Start += m.Index - removed;
                        myRange.Find.Execute(
                            FindText: m.Value,
                            MatchWildcards: false,
                            Forward: true,
                            Wrap: Microsoft.Office.Interop.Word.WdFindWrap.wdFindStop
                        );

                        if (myRange.Find.Found)
                        {
                            myRange.Text = m.Groups[1].Value; // Xóa dấu sao, giữ chữ
                            myRange.Font.Italic = 1;
                            removed += m.Length - m.Groups[1].Length;
                            count++;
                        }
                    }
                }
            }

            // DỌN GIÀN GIÁO
            try
            {
                 // Any exception here is swallowed so the count is still returned.
                 FixBoldBleeding(doc.Content);
            }
            catch {}

            return count;
        }

        private void DonDepDauDoLaThua(Microsoft.Office.Interop.Word.Document doc)
        {
            // Hàm này xử lý các dấu $ thừa lắt nhắt xung quanh phương trình
            Microsoft.Office.Interop.Word.Find f = doc.Content.Find;
            f.ClearFormatting();
            f.Replacement.ClearFormatting();
            f.MatchWildcards = false;
            f.Wrap = Microsoft.Office.Interop.Word.WdFindWrap.wdFindContinue;
            f.Forward = true;

            // Each pattern gets one replace-all pass. For example, "$${x}$$" becomes "${x}$" and
            // "$$ {x} $$" becomes "${x}$".
            f.Text = "$$ {";
            f.Replacement.Text = "${";
            f.Execute(Replace: Microsoft.Office.Interop.Word.WdReplace.wdReplaceAll);

            f.Text = "$ ${";
            f.Replacement.Text = "${";
            f.Execute(Replace: Microsoft.Office.Interop.Word.WdReplace.wdReplaceAll);

            f.Text = "$${";
            f.Replacement.Text = "${";
            f.Execute(Replace: Microsoft.Office.Interop.Word.WdReplace.wdReplaceAll);

            f.Text = "} $$";
            f.Replacement.Text = "}$";
            f.Execute(Replace: Microsoft.Office.Interop.Word.WdReplace.wdReplaceAll);

            f.Text = "}$ $";
            f.Replacement.Text = "}$";
            f.Execute(Replace: Microsoft.Office.Interop.Word.WdReplace.wdReplaceAll);

            f.Text = "}$$";
            f.Replacement.Text = "}$";
            f.Execute(Replace: Microsoft.Office.Interop.Word.WdReplace.wdReplaceAll);
        }

        // Đơn vị đo có số mũ phải nằm trọn trong MỘT cặp $ (luật của lời nhắc OCR, tránh lỗi MathType):
        // cm$^2$, cm$^{2}$, cm${^2}$, $cm{^2}$, cm^2 và cm² đều thành $cm^2$.
        private void ChuanHoaDonViDoLuong(Microsoft.Office.Interop.Word.Range range)
        {
            Microsoft.Office.Interop.Word.Find f = range.Duplicate.Find;
            f.ClearFormatting();
            f.Replacement.ClearFormatting();
            f.MatchWildcards = true;
            f.Wrap = Microsoft.Office.Interop.Word.WdFindWrap.wdFindStop;
            f.Forward = true;
            string[,] luat =
            {
                // Số mũ đứng riêng trong cặp $ sau đơn vị: 5 cm$^2$ -> 5 $cm^2$
                { @"([0-9 ])([cdkm]@)\$^^([23])\$", @"\1$\2^^\3$" },
                { @"([0-9 ])([cdkm]@)\$^^\{([23])\}\$", @"\1$\2^^\3$" },
                { @"([0-9 ])([cdkm]@)\$\{^^([23])\}\$", @"\1$\2^^\3$" },
                // Mũ bọc trong ngoặc nhọn: $cm{^2}$ -> $cm^2$
                { @"([cdkm]@)\{^^([23])\}", @"\1^^\2" },
            };
            for (int i = 0; i < luat.GetLength(0); i++)
            {
                f.Text = luat[i, 0];
                f.Replacement.Text = luat[i, 1];
                f.Execute(Replace: Microsoft.Office.Interop.Word.WdReplace.wdReplaceAll);
            }

            // Đơn vị viết ngoài công thức (sau số hoặc khoảng trắng): 5 cm^2, 5 cm² -> 5 $cm^2$
            foreach (string mau in new[] { "[cdkm]@^^[23]", "[cdkm]@[²³]" })
            {
                Microsoft.Office.Interop.Word.Range r = range.Duplicate;
                Microsoft.Office.Interop.Word.Find fd = r.Find;
                fd.ClearFormatting();
                fd.MatchWildcards = true;
                fd.Wrap = Microsoft.Office.Interop.Word.WdFindWrap.wdFindStop;
                fd.Text = mau;
                while (fd.Execute() && r.End <= range.End)
                {
                    string truoc = range.Document.Range(r.Paragraphs[1].Range.Start, r.Start).Text ?? "";
                    string sau = range.Document.Range(r.End, r.End + 1).Text ?? "";
                    // Số dấu $ lẻ phía trước: đang nằm trong công thức
                    bool trongCongThuc = (truoc.Split('$').Length - 1) % 2 != 0;
                    char kyTruoc = truoc.Length > 0 ? truoc[truoc.Length - 1] : ' ';
                    if (!trongCongThuc && (char.IsDigit(kyTruoc) || kyTruoc == ' ') && !(sau.Length > 0 && char.IsLetterOrDigit(sau[0])))
                    {
                        string t = r.Text;
                        char mu = t[t.Length - 1] == '²' ? '2' : t[t.Length - 1] == '³' ? '3' : t[t.Length - 1];
                        r.Text = "$" + t.Substring(0, t.Length - 1).TrimEnd('^') + "^" + mu + "$";
                    }
                    r.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);
                }
            }
        }

        private void DonRacSieuToc(Microsoft.Office.Interop.Word.Document doc)
        {
            Microsoft.Office.Interop.Word.Find f = doc.Content.Find;
            f.ClearFormatting();
            f.Replacement.ClearFormatting();
            f.MatchWildcards = false;
            f.Wrap = Microsoft.Office.Interop.Word.WdFindWrap.wdFindContinue;
            f.Forward = true;

            // Đổi các dấu xuống dòng mềm (Line Breaks) thành xuống đoạn
            f.Text = "^l";
            // Soft breaks become paragraph marks first so the loop below also collapses blank
            // soft-broken lines.
            f.Replacement.Text = "^p";
            f.Execute(Replace: Microsoft.Office.Interop.Word.WdReplace.wdReplaceAll);

            // Đổi các dấu TAB thành khoảng trắng
            f.Text = "^t";
            f.Replacement.Text = " ";
            f.Execute(Replace: Microsoft.Office.Interop.Word.WdReplace.wdReplaceAll);

            // Dọn dẹp xuống dòng thừa
            for (int i = 0; i < 5; i++)
            {
                f.Text = " ^p";
                f.Replacement.Text = "^p";
                f.Execute(Replace: Microsoft.Office.Interop.Word.WdReplace.wdReplaceAll);

                // Each replace-all joins non-overlapping pairs, so a run of n marks becomes
                // ceil(n/2). Five passes fully collapse runs of up to 32, e.g. 8 → 4 → 2 → 1.
                // Every empty paragraph is removed this way.
                f.Text = "^p^p";
                f.Replacement.Text = "^p";
                f.Execute(Replace: Microsoft.Office.Interop.Word.WdReplace.wdReplaceAll);

                f.Text = "  ";
                f.Replacement.Text = " ";
                f.Execute(Replace: Microsoft.Office.Interop.Word.WdReplace.wdReplaceAll);
            }
        }

        private int ConvertDelimiters(Microsoft.Office.Interop.Word.Document doc, string openDelim, string closeDelim)
        {
            int count = 0;
            Microsoft.Office.Interop.Word.Range searchRange = doc.Content;

            while (true)
            {
                Microsoft.Office.Interop.Word.Find f = searchRange.Find;
                f.ClearFormatting();
                f.Text = openDelim;
                f.MatchWildcards = false;
                f.Forward = true;

                // A successful Execute moves searchRange onto the found delimiter, so Start and
                // End below are its bounds.
                if (!f.Execute()) break;

                int startIdx = searchRange.Start;
                int endIdx = searchRange.End;
                // --- KIỂM TRA BỎ QUA NẾU ĐÃ CẤY ---
                if (startIdx > 2)
                {
                    // A "${" in the three characters before the opener means it is already inside
                    // a converted formula, so the scan steps past it. Openers at positions 0 to 2
                    // are never checked this way.
                    Microsoft.Office.Interop.Word.Range beforeRange = doc.Range(Math.Max(0, startIdx - 3), startIdx);
                    if (beforeRange.Text != null && beforeRange.Text.Contains("${"))
                    {
                        searchRange.Start = searchRange.End;
                        searchRange.End = doc.Content.End;
                        continue;
                    }
                }

                Microsoft.Office.Interop.Word.Range searchClose = doc.Range(endIdx, doc.Content.End);
                Microsoft.Office.Interop.Word.Find f2 = searchClose.Find;
                f2.ClearFormatting();
                f2.Text = closeDelim;
                f2.MatchWildcards = false;
                f2.Forward = true;

                // With no closing delimiter left, the whole scan ends and later openers are not
                // looked at.
                if (!f2.Execute()) break;

                int endCloseIdx = searchClose.Start;
                int endCloseFinalIdx = searchClose.End;
                
                string innerText = doc.Range(endIdx, endCloseIdx).Text;
                
                // --- GẶP DẤU MỞ KHÁC TRƯỚC DẤU ĐÓNG: BẮT ĐẦU LẠI TỪ ĐÓ ---
                if (innerText != null)
                {
                    // Another opener before the close means this one is unpaired. The scan
                    // restarts at the later opener, so for opener A and closer B, "A x A y B"
                    // wraps only "A y B".
                    int nextOpenIdx = innerText.IndexOf(openDelim);
                    if (nextOpenIdx != -1)
                    {
                        searchRange.Start = endIdx + nextOpenIdx;
                        searchRange.End = doc.Content.End;
                        continue;
                    }
                }
                
                if (innerText != null)
                {
                    // Spans over 2000 characters or 20 paragraph marks are treated as unpaired,
                    // and the scan resumes right after the opener.
                    if (innerText.Length > 2000 || CountOccurrences(innerText, "\r") > 20)
                    {
                        searchRange.Start = endIdx;
                        searchRange.End = doc.Content.End;
                        continue;
                    }
                }

                // The range covers both delimiters, so they are replaced along with the content.
                Microsoft.Office.Interop.Word.Range mathRange = doc.Range(startIdx, endCloseFinalIdx);
                
                if (innerText != null)
                {
                    string cleanText = CleanFormulaText(innerText);
                    mathRange.Text = "${" + cleanText + "}$";
                    count++;
                }

                // After the Text assignment, mathRange spans the inserted formula, so the search
                // resumes after it and can't find its own output.
                searchRange.Start = mathRange.End;
                searchRange.End = doc.Content.End;
            }

            return count;
        }

        private int ConvertBeginEnd(Microsoft.Office.Interop.Word.Document doc)
        {
            int count = 0;
            Microsoft.Office.Interop.Word.Range searchRange = doc.Content;

            while (true)
            {
                Microsoft.Office.Interop.Word.Find f = searchRange.Find;
                f.ClearFormatting();
                f.Text = @"\begin";
                f.MatchWildcards = false;
                f.Forward = true;

                if (!f.Execute()) break;
                
                int startIdx = searchRange.Start;
                
                if (startIdx > 2)
                {
                    Microsoft.Office.Interop.Word.Range beforeRange = doc.Range(Math.Max(0, startIdx - 3), startIdx);
                    if (beforeRange.Text != null && beforeRange.Text.Contains("${"))
                    {
                        searchRange.Start = searchRange.End;
                        searchRange.End = doc.Content.End;
                        continue;
                    }
                }

                Microsoft.Office.Interop.Word.Range searchEnd = doc.Range(searchRange.End, doc.Content.End);
                Microsoft.Office.Interop.Word.Find fEnd = searchEnd.Find;
                fEnd.ClearFormatting();
                fEnd.Text = @"\end";
                fEnd.MatchWildcards = false;
                fEnd.Forward = true;

                if (!fEnd.Execute()) break;
                
                Microsoft.Office.Interop.Word.Range searchBrace = doc.Range(searchEnd.End, doc.Content.End);
                Microsoft.Office.Interop.Word.Find fBrace = searchBrace.Find;
                fBrace.ClearFormatting();
                fBrace.Text = "}";
                fBrace.MatchWildcards = false;
                fBrace.Forward = true;
                
                int endIdx = searchEnd.End;
                if (fBrace.Execute())
                {
                    // This takes in the environment name when a "}" starts within 50 characters of
                    // "\end", e.g. "\end{cases}" ends at its "}". Otherwise the formula stops
                    // right after "\end".
                    if (searchBrace.Start - searchEnd.End < 50)
                        endIdx = searchBrace.End;
                }

                // An toàn: chống cắn bừa dải dài
                if (endIdx - startIdx > 2000)
                {
                    // An overlong span skips this \begin rather than cutting it shorter.
                    searchRange.Start = searchRange.End;
                    searchRange.End = doc.Content.End;
                    continue;
                }

                Microsoft.Office.Interop.Word.Range mathRange = doc.Range(startIdx, endIdx);
                string rawText = mathRange.Text;
                
                if (rawText != null)
                {
                    // Starting at 6 skips the six-character \begin at index 0. A later \begin
                    // before the \end restarts the scan there, so with nesting only the innermost
                    // environment is wrapped.
                    int nextBegin = rawText.IndexOf(@"\begin", 6);
                    if (nextBegin != -1)
                    {
                        searchRange.Start = startIdx + nextBegin;
                        searchRange.End = doc.Content.End;
                        continue;
                    }

                    string cleanText = CleanFormulaText(rawText);
                    mathRange.Text = "${" + cleanText + "}$";
                    count++;
                }

                searchRange.Start = mathRange.End;
                searchRange.End = doc.Content.End;
            }

            return count;
        }

        // Hàm làm sạch text quăng vào công thức
        private string CleanFormulaText(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            
            string trimmed = text.Trim();
            
            // Nếu có xuống dòng (hoặc vertical tab), gom hết mã hóa nối lại thành 1 dòng thẳng
            if (trimmed.Contains("\r") || trimmed.Contains("\n") || trimmed.Contains("\v"))
            {
                trimmed = DeepCleanSystemEq(trimmed);
            }
            else
            {
                // Với công thức 1 dòng, bỏ dấu $ ở hai đầu
                trimmed = trimmed.Trim();
                // Single-line text loses one $ at each end, e.g. "$x+1$" becomes "x+1".
                if (trimmed.StartsWith("$")) trimmed = trimmed.Substring(1);
                if (trimmed.EndsWith("$")) trimmed = trimmed.Substring(0, trimmed.Length - 1);
                trimmed = trimmed.Trim();
            }
            return trimmed;
        }

        private int CountOccurrences(string text, string sub)
        {
            // An empty sub would make IndexOf return n forever with n += 0. Matches don't overlap:
            // "\r\r" occurs once in "\r\r\r".
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(sub)) return 0;
            int count = 0, n = 0;
            while ((n = text.IndexOf(sub, n)) != -1)
            {
                count++;
                n += sub.Length;
            }
            return count;
        }

        private string DeepCleanSystemEq(string rawText)
        {
            // Word stores a soft line break as \v, so lines split on it too. Empty pieces, such as
            // those from "\r\n", are dropped.
            string[] lines = rawText.Split(new[] { '\r', '\n', '\v', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            
            for(int i = 0; i < lines.Length; i++)
            {
                // Lines starting with \begin or \end are kept unchanged and get no row break.
                string cleanLine = lines[i].Trim();
                if (string.IsNullOrEmpty(cleanLine)) continue;

                // Tuyệt đối không đục vá \begin và \end (Môi trường toán học)
                if (!cleanLine.StartsWith(@"\begin") && !cleanLine.StartsWith(@"\end"))
                {
                     // The order matters: "x$|" loses "|" and then "$", giving "x".
                     if (cleanLine.StartsWith("$")) cleanLine = cleanLine.Substring(1);
                     if (cleanLine.EndsWith("|")) cleanLine = cleanLine.Substring(0, cleanLine.Length - 1);
                     if (cleanLine.EndsWith("$")) cleanLine = cleanLine.Substring(0, cleanLine.Length - 1);
                    
                    // Ngắt dòng trong công thức bằng \\ ở cuối mỗi dòng
                    if (cleanLine.EndsWith(@"\") && !cleanLine.EndsWith(@"\\"))
                        cleanLine += @"\";
                    else if (!cleanLine.EndsWith(@"\\"))
                        cleanLine += @"\\";
                }

                // For example, "a=1\rb=2" ends up as "a=1\\ b=2". A line ending in a single "\"
                // gets one more "\" instead of two.
                sb.Append(cleanLine + " ");
            }

            string result = sb.ToString().Trim();
            // This drops the row break after the last row. When the text ends with "\end{...}",
            // nothing is removed.
            if (result.EndsWith(@"\\")) result = result.Substring(0, result.Length - 2);
            return result.Trim();
        }

        private int XuLyCongThucNho(Microsoft.Office.Interop.Word.Document doc)
        {
            int count = 0;

            // Tăng tốc duyệt: Quét từng đoạn văn (Paragraph) thay vì vét cạn từng ký tự Word Find
            foreach (Microsoft.Office.Interop.Word.Paragraph p in doc.Paragraphs)
            {
                // The length includes the trailing \r.
                string pText = p.Range.Text;
                string origText = pText;
                
                // Bỏ qua đoạn có ít hơn 3 ký tự
                if (pText.Length < 3) continue;

                bool modified = false;

                // ==========================================
                // HÌNH DẠNG 1: Tổ hợp ((x)) hoặc ((abc))
                // ==========================================
                if (pText.Contains("((")) 
                {
                    string patternDouble = @"\(\((.*?)\)\)";
                    if (System.Text.RegularExpressions.Regex.IsMatch(pText, patternDouble))
                    {
                        // The lambda reads pText before this assignment completes, so m.Index
                        // still points into the text being matched, not the rewritten one.
                        pText = System.Text.RegularExpressions.Regex.Replace(pText, patternDouble, m => 
                        {
                            int prefixUnescapedDollars = pText.Substring(0, m.Index).Split('$').Length - 1;
                            if (prefixUnescapedDollars % 2 != 0) return m.Value; // Nằm lọt trong $
                            if (m.Value.Contains("$")) return m.Value;
                            
                            count++;
                            return "$(" + m.Groups[1].Value + ")$"; // Nội suy: ((x)) -> $(x)$
                        });
                        modified = true;
                    }
                }

                // ==========================================
                // HÌNH DẠNG 2: Ngoặc đơn bình thường (a), (x=1), (2^x-3 \ge 0), (a_n)
                // Tìm các cặp ngoặc chứa ít nhất 1 ký tự toán học đặc thù (=, \, ^, _, {, }, <, >)
                // ĐIỂM CHẶN NGẶT AN TOÀN ([^)\r\n]*) : KHÔNG CẮN NHẦM SANG ĐOẠN KHÁC KHI THIẾU ĐÓNG NGOẶC
                // ==========================================
                string patternSingle = @"\(([^)\r\n]*[=\\^_{}<>][^)\r\n]*)\)";
                // Only parentheses holding one of = \ ^ _ { } < > are converted, e.g. "(a_n)"
                // becomes "$a_n$" while "(ab)" stays as typed.
                if (System.Text.RegularExpressions.Regex.IsMatch(pText, patternSingle))
                {
                    pText = System.Text.RegularExpressions.Regex.Replace(pText, patternSingle, m => 
                    {
                        // Shape 1 output such as "$(x=1)$" is scanned again here. The odd count of
                        // $ before "(x=1)" marks it as already inside a formula, so it doesn't
                        // become "$$x=1$$".
                        int prefixUnescapedDollars = pText.Substring(0, m.Index).Split('$').Length - 1;
                        if (prefixUnescapedDollars % 2 != 0) return m.Value; // Nằm lọt trong $
                        if (m.Value.Contains("$")) return m.Value;
                        
                        count++;
                        return "$" + m.Groups[1].Value + "$"; // Nội suy: (x) -> $x$
                    });
                    modified = true;
                }

                // NỘI SUY GHI ĐÈ ĐOẠN (Bê nguyên Paragraph đã vá vào Word siêu nhanh)
                if (modified) 
                {
                    // Bỏ dấu kết thúc đoạn ở cuối
                    if (pText.EndsWith("\r")) pText = pText.Substring(0, pText.Length - 1);

                    // The trailing \r and the paragraph mark both stay out of the write, so the
                    // paragraph count doesn't change while the foreach is still walking
                    // doc.Paragraphs.
                    Microsoft.Office.Interop.Word.Range pRange = p.Range;
                    object unit = Microsoft.Office.Interop.Word.WdUnits.wdCharacter;
                    object count_ = -1;
                    pRange.MoveEnd(ref unit, ref count_); // Bỏ qua ký tự xuống dòng của hệ thống Word
                    // Both shapes only turn brackets into dollars, so the text keeps its length.
                    // Where the paragraph's positions line up with its text, only the changed
                    // characters are written, and its formatting and inline objects stay.
                    if (pRange.End - pRange.Start == pText.TrimEnd('\r', '\a').Length)
                    {
                        for (int i = 0; i < pText.Length; i++)
                            if (pText[i] != origText[i]) doc.Range(pRange.Start + i, pRange.Start + i + 1).Text = pText[i].ToString();
                    }
                    else pRange.Text = pText;
                }
            }

            // DỌN DẸP CHỮ ĐẬM BỊ LEM
            try
            {
                FixBoldBleeding(doc.Content);
            }
            catch {}

            return count;
        }


        private void FormatLaiVanBan(Microsoft.Office.Interop.Word.Document doc)
        {
            // Ép thụt đầu dòng thành 0, khoảng giãn dòng hợp lý và Căn đều 2 bên
            Microsoft.Office.Interop.Word.Range rng = doc.Content;
            rng.ParagraphFormat.LeftIndent = 0;
            rng.ParagraphFormat.RightIndent = 0;
            rng.ParagraphFormat.FirstLineIndent = 0;
            // SpaceBefore and SpaceAfter are in points. Every setting here applies to all
            // paragraphs in the document.
            rng.ParagraphFormat.SpaceBefore = 3;
            rng.ParagraphFormat.SpaceAfter = 3;
            rng.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphJustify;
        }


    }
}
