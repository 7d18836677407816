/*
 * Reads a Word exam (.docx) as raw OpenXML and splits its body into a preface, numbered parts,
 * questions and lettered options. It then writes shuffled versions with renumbered questions,
 * relabelled options and an answer key for each version. ParseDocxExam walks the top-level body
 * elements once and stores detached clones in a ParsedExam. For each version,
 * ShuffleAndGenerateAllExams copies the original package bytes, empties word/document.xml's body
 * and rebuilds it from that model, optionally behind a generated header, then appends an end block
 * and a key page. Correct answers are known only from formatting (highlight, red text, underline);
 * FinalizeQuestion turns those marks into key strings, and they are stripped from every printed
 * option. A combined key document is finally built through the host Word application.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace WordAddIn2
{
    /// <summary>
    /// Every member is static; the nested classes are the in-memory model that parsing fills and
    /// generation reads, once per version.
    /// </summary>
    public class ExamOpenXmlMixer
    {
        /// <summary>
        /// WordprocessingML main namespace; every element that is built or searched here is named
        /// with it.
        /// </summary>
        private static readonly XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        private static readonly XNamespace m = "http://schemas.openxmlformats.org/officeDocument/2006/math";
        private static readonly XNamespace r = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        /// <summary>
        /// Used for xml:space="preserve" on w:t, so leading and trailing spaces in generated or
        /// replaced text are kept by Word.
        /// </summary>
        private static readonly XNamespace xml = "http://www.w3.org/XML/1998/namespace";

        /// <summary>
        /// One answer choice, stored as paragraphs (Elements) or as one cloned table cell
        /// (TableCell), depending on how the source laid it out.
        /// </summary>
        public class OptionItem
        {
            /// <summary>
            /// Set from the source label; table options and single-choice paragraph options are
            /// upper-cased, true/false paragraph options lower-cased. Printed labels are reassigned
            /// by position, so this value matters only for the single-choice key at parse time.
            /// </summary>
            public string Letter { get; set; }
            /// <summary>
            /// For paragraph options, the first element is the labelled paragraph and any following
            /// non-option elements are appended after it; stays empty for table options.
            /// </summary>
            public List<XElement> Elements { get; set; } = new List<XElement>();
            public XElement TableCell { get; set; }
            /// <summary>
            /// Set at parse time by IsElementMarkedAsCorrect on the option's paragraph or cell;
            /// shuffling moves it with the option, which is how the per-version key finds the new
            /// position.
            /// </summary>
            public bool IsCorrect { get; set; }
        }

        /// <summary>
        /// One question; ParseDocxExam sets Type from the part number it appears under, and
        /// FinalizeQuestion fills CorrectAnswer when the question is closed.
        /// </summary>
        public class QuestionItem
        {
            /// <summary>
            /// A running count over all parts in source order, starting at 1; the number printed in
            /// the source is matched but not stored.
            /// </summary>
            public int OriginalNumber { get; set; }
            public string Type { get; set; } = "single_choice"; // "single_choice", "true_false", "short_answer", "essay"
            /// <summary>
            /// Starts with the paragraph that matched the question pattern, followed by every
            /// non-option element before the first option.
            /// </summary>
            public List<XElement> IntroElements { get; set; } = new List<XElement>();
            public List<OptionItem> Options { get; set; } = new List<OptionItem>();
            /// <summary>
            /// Set only when a table inside the question held at least two option cells; generation
            /// clones it as a layout and refills its cells.
            /// </summary>
            public XElement TableContainer { get; set; } // Bảng chứa các option nếu có
            public string CorrectAnswer { get; set; } = ""; // Đáp án đúng (A/B/C/D, hoặc Đ|S|Đ|S, hoặc giá trị ngắn)
        }

        /// <summary>
        /// One exam part keyed by PartNumber 1 to 4; a second heading with the same number adds to
        /// the existing part.
        /// </summary>
        public class ExamPart
        {
            public int PartNumber { get; set; } = 1;
            public string Title { get; set; } = "";
            /// <summary>
            /// The part heading paragraph plus any elements between it and the part's first
            /// question, printed before its questions in every version.
            /// </summary>
            public List<XElement> HeaderElements { get; set; } = new List<XElement>();
            public List<QuestionItem> Questions { get; set; } = new List<QuestionItem>();
        }

        public class ParsedExam
        {
            /// <summary>
            /// Every top-level element before the first part or question heading, in source order.
            /// </summary>
            public List<XElement> PrefaceElements { get; set; } = new List<XElement>();
            public List<ExamPart> Parts { get; set; } = new List<ExamPart>();
            /// <summary>
            /// The last body-level sectPr; it is re-appended as the final body child of each
            /// version so that page setup carries over.
            /// </summary>
            public XElement SectPr { get; set; }
            /// <summary>
            /// Counts questions of all types, essays included; the generated header prints this
            /// number.
            /// </summary>
            public int TotalQuestions => Parts.Sum(p => p.Questions.Count);
        }

        /// <summary>
        /// Answer key of one generated version: KeyP1 holds one letter per single-choice question,
        /// KeyP2 one "Đ|S|…" string per true/false question, and KeyP3 one short answer, each in
        /// printed order.
        /// </summary>
        public class ShuffledExamKey
        {
            /// <summary>
            /// Version code, 101 for the first version and one more for each later one.
            /// </summary>
            public int MaDe { get; set; }
            public List<string> KeyP1 { get; set; } = new List<string>();
            public List<string> KeyP2 { get; set; } = new List<string>();
            public List<string> KeyP3 { get; set; } = new List<string>();
        }

        /// <summary>
        /// Text for the generated header; these defaults are what the generator falls back to for
        /// empty input, and every field is upper-cased when written.
        /// </summary>
        public class HeaderInfo
        {
            public string DepartmentName { get; set; } = "SỞ GIÁO DỤC VÀ ĐÀO TẠO";
            public string SchoolOrCity { get; set; } = "HẢI PHÒNG";
            public string ExamTitle { get; set; } = "KIỂM TRA KHẢO SÁT CHẤT LƯỢNG";
            public string SchoolYear { get; set; } = "NĂM HỌC 2025 - 2026";
            public string SubjectName { get; set; } = "ĐỀ THI MÔN: TOÁN";
            public string Duration { get; set; } = "90";
        }

        // --- BỘ PHÂN TÍCH PHẦN ĐẦU VÀ LẤY CẤU HÌNH TỪ PHẦN MỞ ĐẦU ---
        private static HeaderInfo DetectHeaderInfo(List<XElement> prefaceNodes, string defaultTitle, string defaultDuration)
        {
            // Starts from the defaults, lets a non-blank title and duration override them, and
            // then scans the preface text to replace fields.
            HeaderInfo info = new HeaderInfo();
            
            // Thêm tiêu đề nhận dạng tùy chỉnh vào kết quả trả về
            if (!string.IsNullOrWhiteSpace(defaultTitle)) info.ExamTitle = defaultTitle.Trim();
            if (!string.IsNullOrWhiteSpace(defaultDuration)) info.Duration = defaultDuration.Trim();

            // Every matching node overwrites what earlier nodes set, so the last node that matches
            // a field decides it.
            foreach (var node in prefaceNodes)
            {
                string nodeText = GetElementText(node).Trim();
                if (string.IsNullOrEmpty(nodeText)) continue;

                // 1. Sở GD & TT
                if (Regex.IsMatch(nodeText, @"(?:SỞ|SO|PHÒNG|PHONG|BỘ|BO)\s*GD", RegexOptions.IgnoreCase))
                {
                    // GetElementText joins only w:t text, so a line break appears here only when a
                    // text node itself contains one; in the usual single-line case just
                    // DepartmentName changes.
                    string[] lines = nodeText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    if (lines.Length > 0) info.DepartmentName = lines[0].Trim();
                    if (lines.Length > 1) info.SchoolOrCity = lines[1].Trim();
                }
                // 2. Tên Trường (có thể không rõ kích cỡ chữ, nếu dòng chứa TRƯỜNG THPT/THCS/Tên trường)
                else if (Regex.IsMatch(nodeText, @"(?:TRƯỜNG|TRUONG)\s*(?:THPT|THCS)?", RegexOptions.IgnoreCase))
                {
                    // The school-type suffix in the pattern is optional, so any node containing
                    // the school word (in any case) replaces SchoolOrCity with its whole text.
                    info.SchoolOrCity = nodeText;
                }

                // 3. Năm học (xx-xx)
                var yearMatch = Regex.Match(nodeText, @"\b(\d{4}\s*[-–]\s*\d{4})\b");
                // Keeps the matched spacing and dash as they stand: "Năm học 2025 – 2026" gives
                // "NĂM HỌC 2025 – 2026".
                if (yearMatch.Success)
                {
                    info.SchoolYear = "NĂM HỌC " + yearMatch.Groups[1].Value;
                }

                // 5. Tên môn thi (dưới Năm học. Nếu có "Môn", lấy tên đó)
                var subjMatch = Regex.Match(nodeText, @"MÔN(?:\s*THI)?\s*[:\s]*([^\n\r,–-]+)", RegexOptions.IgnoreCase);
                // The capture stops at a comma, dash or line end; "Môn: Toán học, lớp 12" captures
                // "Toán học" and becomes "ĐỀ THI MÔN: TOÁN HỌC".
                if (subjMatch.Success)
                {
                    string sub = subjMatch.Groups[1].Value.Trim().ToUpper();
                    info.SubjectName = $"ĐỀ THI MÔN: {sub}";
                }
            }
            return info;
        }

        // --- TẠO PHẦN ĐẦU CHUẨN CỦA BỘ GIÁO DỤC VÀ ĐÀO TẠO THPT VỚI 2 CỘT NGĂN CÁCH ---
        private static List<XElement> CreateOfficialExamHeaderNodes(HeaderInfo hInfo, int maDe, int totalQuestions)
        {
            // Returns three body-level elements in order: a borderless two-column table, a
            // candidate-line table holding the version code, and a ruled empty paragraph. Widths
            // are in dxa (twentieths of a point), and 4535 + 5953 and 7800 + 2688 both equal the
            // 10488 table width, so the two tables line up. The page count "04 trang" is fixed
            // text; only the question count and version code vary.
            List<XElement> nodes = new List<XElement>();

            // 1. Bảng header 2 cột chính thức (Trái: SỞ GD, TRƯỜNG, MÃ ĐỀ; Phải: KỲ THI, MÔN, THỜI GIAN)
            XElement table1 = new XElement(w + "tbl",
                new XElement(w + "tblPr",
                    new XElement(w + "tblW", new XAttribute(w + "w", "10488"), new XAttribute(w + "type", "dxa")),
                    new XElement(w + "tblLayout", new XAttribute(w + "type", "fixed")),
                    new XElement(w + "tblBorders",
                        new XElement(w + "top", new XAttribute(w + "val", "none")),
                        new XElement(w + "left", new XAttribute(w + "val", "none")),
                        new XElement(w + "bottom", new XAttribute(w + "val", "none")),
                        new XElement(w + "right", new XAttribute(w + "val", "none")),
                        new XElement(w + "insideH", new XAttribute(w + "val", "none")),
                        new XElement(w + "insideV", new XAttribute(w + "val", "none"))
                    )
                ),
                new XElement(w + "tblGrid",
                    new XElement(w + "gridCol", new XAttribute(w + "w", "4535")),
                    new XElement(w + "gridCol", new XAttribute(w + "w", "5953"))
                ),
                new XElement(w + "tr",
                    // Khối cột trái
                    new XElement(w + "tc",
                        new XElement(w + "tcPr", new XElement(w + "tcW", new XAttribute(w + "w", "4535"), new XAttribute(w + "type", "dxa"))),
                        CreateHeaderPara(hInfo.DepartmentName.ToUpper(), bold: true, center: true, size: 24, spaceBefore: "0", spaceAfter: "20"), // Format IN HOA
                        CreateHeaderPara(hInfo.SchoolOrCity.ToUpper(), bold: true, underline: true, center: true, size: 24, spaceBefore: "0", spaceAfter: "40"),
                        CreateBoxedHeaderPara("ĐỀ CHÍNH THỨC", bold: true, center: true, size: 22),
                        CreateHeaderPara($"(Đề thi gồm 04 trang, {totalQuestions} câu)", italic: true, center: true, size: 20, spaceBefore: "40", spaceAfter: "0")
                    ),
                    // Khối cột phải
                    new XElement(w + "tc",
                        new XElement(w + "tcPr", new XElement(w + "tcW", new XAttribute(w + "w", "5953"), new XAttribute(w + "type", "dxa"))),
                        CreateHeaderPara(hInfo.ExamTitle.ToUpper(), bold: true, center: true, size: 24, spaceBefore: "0", spaceAfter: "20"),
                        CreateHeaderPara(hInfo.SchoolYear.ToUpper(), bold: true, center: true, size: 24, spaceBefore: "0", spaceAfter: "20"),
                        CreateHeaderPara(hInfo.SubjectName.ToUpper(), bold: true, center: true, size: 24, spaceBefore: "0", spaceAfter: "20"),
                        CreateHeaderPara($"Thời gian làm bài: {hInfo.Duration} phút (không kể thời gian phát đề)", italic: true, center: true, size: 20, spaceBefore: "20", spaceAfter: "0")
                    )
                )
            );
            nodes.Add(table1);

            // 2. Bảng chứa Họ tên thí sinh, SBD và Mã đề
            XElement table2 = new XElement(w + "tbl",
                new XElement(w + "tblPr",
                    new XElement(w + "tblW", new XAttribute(w + "w", "10488"), new XAttribute(w + "type", "dxa")),
                    new XElement(w + "tblLayout", new XAttribute(w + "type", "fixed")),
                    new XElement(w + "tblBorders",
                        new XElement(w + "top", new XAttribute(w + "val", "none")),
                        new XElement(w + "left", new XAttribute(w + "val", "none")),
                        new XElement(w + "bottom", new XAttribute(w + "val", "none")),
                        new XElement(w + "right", new XAttribute(w + "val", "none")),
                        new XElement(w + "insideH", new XAttribute(w + "val", "none")),
                        new XElement(w + "insideV", new XAttribute(w + "val", "none"))
                    )
                ),
                new XElement(w + "tblGrid",
                    new XElement(w + "gridCol", new XAttribute(w + "w", "7800")),
                    new XElement(w + "gridCol", new XAttribute(w + "w", "2688"))
                ),
                new XElement(w + "tr",
                    new XElement(w + "tc",
                        new XElement(w + "tcPr", new XElement(w + "tcW", new XAttribute(w + "w", "7800"), new XAttribute(w + "type", "dxa"))),
                        new XElement(w + "p",
                            new XElement(w + "pPr", new XElement(w + "spacing", new XAttribute(w + "before", "80"), new XAttribute(w + "after", "80"), new XAttribute(w + "line", "240"), new XAttribute(w + "lineRule", "auto"))),
                            new XElement(w + "r",
                                new XElement(w + "rPr",
                                    new XElement(w + "rFonts", new XAttribute(w + "ascii", "Times New Roman"), new XAttribute(w + "hAnsi", "Times New Roman"), new XAttribute(w + "cs", "Times New Roman")),
                                    new XElement(w + "i"),
                                    new XElement(w + "sz", new XAttribute(w + "val", "24")),
                                    new XElement(w + "szCs", new XAttribute(w + "val", "24"))
                                ),
                                new XElement(w + "t", new XAttribute(xml + "space", "preserve"), "Họ và tên thí sinh: ..................................................... ")
                            ),
                            new XElement(w + "r",
                                new XElement(w + "rPr",
                                    new XElement(w + "rFonts", new XAttribute(w + "ascii", "Times New Roman"), new XAttribute(w + "hAnsi", "Times New Roman"), new XAttribute(w + "cs", "Times New Roman")),
                                    new XElement(w + "i"),
                                    new XElement(w + "sz", new XAttribute(w + "val", "24")),
                                    new XElement(w + "szCs", new XAttribute(w + "val", "24"))
                                ),
                                new XElement(w + "t", new XAttribute(xml + "space", "preserve"), "Số báo danh: .....................")
                            )
                        )
                    ),
                    new XElement(w + "tc",
                        new XElement(w + "tcPr",
                            new XElement(w + "tcW", new XAttribute(w + "w", "2688"), new XAttribute(w + "type", "dxa")),
                            new XElement(w + "tcBorders",
                                new XElement(w + "top", new XAttribute(w + "val", "single"), new XAttribute(w + "sz", "16"), new XAttribute(w + "space", "0"), new XAttribute(w + "color", "000000")),
                                new XElement(w + "left", new XAttribute(w + "val", "single"), new XAttribute(w + "sz", "16"), new XAttribute(w + "space", "0"), new XAttribute(w + "color", "000000")),
                                new XElement(w + "bottom", new XAttribute(w + "val", "single"), new XAttribute(w + "sz", "16"), new XAttribute(w + "space", "0"), new XAttribute(w + "color", "000000")),
                                new XElement(w + "right", new XAttribute(w + "val", "single"), new XAttribute(w + "sz", "16"), new XAttribute(w + "space", "0"), new XAttribute(w + "color", "000000"))
                            )
                        ),
                        CreateHeaderPara($"Mã đề thi {maDe}", bold: true, center: true, size: 24, spaceBefore: "60", spaceAfter: "60")
                    )
                )
            );
            // Only the right cell carries borders (sz 16 in eighths of a point, 2 pt), so the
            // version code is boxed while the rest of the row stays borderless.
            nodes.Add(table2);

            // 3. Đường kẻ ngang đen liền dưới thông tin thí sinh
            XElement borderBoundaryPara = new XElement(w + "p",
                new XElement(w + "pPr",
                    new XElement(w + "pBdr",
                        new XElement(w + "bottom", new XAttribute(w + "val", "single"), new XAttribute(w + "sz", "6"), new XAttribute(w + "space", "4"), new XAttribute(w + "color", "auto"))
                    ),
                    new XElement(w + "spacing", new XAttribute(w + "before", "40"), new XAttribute(w + "after", "140"))
                )
            );
            // The line under the candidate details is the bottom border (0.75 pt) of an otherwise
            // empty paragraph.
            nodes.Add(borderBoundaryPara);

            return nodes;
        }

        private static XElement CreateHeaderPara(string text, bool bold = false, bool italic = false, bool underline = false, bool center = false, int size = 24, string spaceBefore = "0", string spaceAfter = "0")
        {
            XElement pPr = new XElement(w + "pPr");
            // Without center no jc is written, and the paragraph keeps its style's alignment.
            if (center) pPr.Add(new XElement(w + "jc", new XAttribute(w + "val", "center")));
            pPr.Add(new XElement(w + "spacing", 
                new XAttribute(w + "before", spaceBefore), 
                new XAttribute(w + "after", spaceAfter), 
                new XAttribute(w + "line", "240"), 
                new XAttribute(w + "lineRule", "auto")
            ));

            XElement rPr = new XElement(w + "rPr",
                new XElement(w + "rFonts", new XAttribute(w + "ascii", "Times New Roman"), new XAttribute(w + "hAnsi", "Times New Roman"), new XAttribute(w + "cs", "Times New Roman")),
                new XElement(w + "sz", new XAttribute(w + "val", size.ToString())),
                new XElement(w + "szCs", new XAttribute(w + "val", size.ToString()))
            );
            if (bold) rPr.Add(new XElement(w + "b"));
            if (italic) rPr.Add(new XElement(w + "i"));
            if (underline) rPr.Add(new XElement(w + "u", new XAttribute(w + "val", "single")));

            return new XElement(w + "p",
                pPr,
                new XElement(w + "r", rPr, new XElement(w + "t", text ?? ""))
            );
        }

        /// <summary>
        /// Boxes the text with a 1 pt paragraph border (sz 8) on all four sides; the 850-twip left
        /// and right indents pull the box in from the cell edges so it hugs the label.
        /// </summary>
        private static XElement CreateBoxedHeaderPara(string text, bool bold = true, bool center = true, int size = 22)
        {
            XElement pPr = new XElement(w + "pPr");
            if (center) pPr.Add(new XElement(w + "jc", new XAttribute(w + "val", "center")));
            pPr.Add(new XElement(w + "pBdr",
                new XElement(w + "top", new XAttribute(w + "val", "single"), new XAttribute(w + "sz", "8"), new XAttribute(w + "space", "2"), new XAttribute(w + "color", "auto")),
                new XElement(w + "left", new XAttribute(w + "val", "single"), new XAttribute(w + "sz", "8"), new XAttribute(w + "space", "2"), new XAttribute(w + "color", "auto")),
                new XElement(w + "bottom", new XAttribute(w + "val", "single"), new XAttribute(w + "sz", "8"), new XAttribute(w + "space", "2"), new XAttribute(w + "color", "auto")),
                new XElement(w + "right", new XAttribute(w + "val", "single"), new XAttribute(w + "sz", "8"), new XAttribute(w + "space", "2"), new XAttribute(w + "color", "auto"))
            ));
            // Giảm khoảng đệm trái/phải của viền hộp
            pPr.Add(new XElement(w + "ind", new XAttribute(w + "left", "850"), new XAttribute(w + "right", "850")));
            pPr.Add(new XElement(w + "spacing", new XAttribute(w + "before", "40"), new XAttribute(w + "after", "40"), new XAttribute(w + "line", "240"), new XAttribute(w + "lineRule", "auto")));

            XElement rPr = new XElement(w + "rPr",
                new XElement(w + "rFonts", new XAttribute(w + "ascii", "Times New Roman"), new XAttribute(w + "hAnsi", "Times New Roman"), new XAttribute(w + "cs", "Times New Roman")),
                new XElement(w + "sz", new XAttribute(w + "val", size.ToString())),
                new XElement(w + "szCs", new XAttribute(w + "val", size.ToString()))
            );
            if (bold) rPr.Add(new XElement(w + "b"));

            return new XElement(w + "p",
                pPr,
                new XElement(w + "r", rPr, new XElement(w + "t", text ?? ""))
            );
        }

        /// <summary>
        /// Concatenates the w:t descendants in document order with no separators; tabs, breaks and
        /// text of other namespaces, such as OMML math, add nothing. Null gives an empty string.
        /// </summary>
        public static string GetElementText(XElement el)
        {
            if (el == null) return "";
            StringBuilder sb = new StringBuilder();
            foreach (var t in el.Descendants(w + "t"))
            {
                sb.Append(t.Value);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Replaces the first regex match inside an element in one of two passes and reports
        /// whether anything changed. Callers use it to rewrite question numbers, option labels and
        /// the version code while keeping the surrounding runs and their formatting.
        /// </summary>
        public static bool ReplaceTextInElement(XElement element, Regex regex, string replacement)
        {
            if (element == null) return false;
            var tNodes = element.Descendants(w + "t");
            // First pass: the first w:t whose own text matches gets just its first match replaced,
            // and the method returns. An anchored pattern is therefore tested against the start of
            // each text node, not only the start of the element.
            foreach (var t in tNodes)
            {
                string val = t.Value ?? "";
                if (regex.IsMatch(val))
                {
                    t.Value = regex.Replace(val, replacement, 1);
                    t.SetAttributeValue(xml + "space", "preserve");
                    return true;
                }
            }

            // Second pass, for a match split across runs, such as "Câu" in one run and " 12." in
            // the next. It runs only with two or more nodes, because a single node has already
            // failed the first pass.
            var nodesList = element.Descendants(w + "t").ToList();
            if (nodesList.Count > 1)
            {
                // Offsets in fullText map onto nodes by adding up their lengths in the same order.
                string fullText = string.Concat(nodesList.Select(t => t.Value ?? ""));
                Match m = regex.Match(fullText);
                if (m.Success)
                {
                    // Trace: nodes "Câu", " 1", "2. Tính" give "Câu 12. Tính". A match of "Câu 12.
                    // " spans 0 to 8. Node 0 (0–3) becomes the replacement, node 1 (3–5) is
                    // emptied, and node 2 (5–12) keeps "Tính" from offset 3.
                    int startIdx = m.Index;
                    int endIdx = startIdx + m.Length;

                    int curPos = 0;
                    bool replaced = false;

                    for (int i = 0; i < nodesList.Count; i++)
                    {
                        var node = nodesList[i];
                        string val = node.Value ?? "";
                        int nodeStart = curPos;
                        int nodeEnd = curPos + val.Length;
                        curPos = nodeEnd;

                        // Half-open overlap test; nodes ending at or before the match start, or
                        // starting at or after its end, are left alone.
                        if (nodeEnd > startIdx && nodeStart < endIdx)
                        {
                            // The whole replacement goes into the first overlapping node, so it
                            // takes that run's formatting, along with any text before the match in
                            // that node.
                            if (!replaced)
                            {
                                int matchStartInNode = Math.Max(0, startIdx - nodeStart);
                                string prefix = val.Substring(0, matchStartInNode);
                                
                                int matchEndInNode = endIdx - nodeStart;
                                string suffix = matchEndInNode < val.Length ? val.Substring(matchEndInNode) : "";
                                
                                node.Value = prefix + replacement + suffix;
                                node.SetAttributeValue(xml + "space", "preserve");
                                replaced = true;
                            }
                            else
                            {
                                // A later node lying fully inside the match is emptied rather than
                                // removed, so the run structure stays the same.
                                if (nodeEnd <= endIdx)
                                {
                                    node.Value = "";
                                }
                                else
                                {
                                    int suffixStartInNode = endIdx - nodeStart;
                                    node.Value = suffixStartInNode < val.Length ? val.Substring(suffixStartInNode) : "";
                                }
                            }
                        }
                    }
                    return true;
                }
            }
            // Also reached for a null element or an element with no text nodes.
            return false;
        }

        // Chỉ nhận diện đáp án đúng qua định dạng: Tô màu nền (Highlight), chữ màu đỏ hoặc gạch chân
        public static bool IsElementMarkedAsCorrect(XElement el)
        {
            // Any single mark anywhere under el counts, so marking one word of an option or one
            // run of a paragraph marks the whole element.
            if (el == null) return false;
            
            // 1. Kiểm tra tô màu nền văn bản (Highlight)
            foreach (var h in el.Descendants(w + "highlight"))
            {
                // Any highlight value other than empty, "none" or "0" counts.
                string val = (string)h.Attribute(w + "val");
                if (!string.IsNullOrEmpty(val) && val != "none" && val != "0") return true;
            }
            
            // 2. Kiểm tra chỉ định màu chữ đỏ (Red)
            foreach (var c in el.Descendants(w + "color"))
            {
                // Only these four colour values count, compared in upper case; other reds, such as
                // theme colours or C00000, do not.
                string val = ((string)c.Attribute(w + "val") ?? "").ToUpper();
                if (val == "FF0000" || val == "RED" || val == "DARKRED" || val == "ED1C24") return true;
            }
            
            // 3. Kiểm tra gạch chân chữ (Underline)
            foreach (var u in el.Descendants(w + "u"))
            {
                string val = (string)u.Attribute(w + "val");
                // A bare w:u with no val counts, as does any style other than none, 0 or false,
                // including double or dotted underlines.
                if (val == null || (val != "none" && val != "0" && val != "false")) return true;
            }

            return false;
        }

        /// <summary>
        /// Removes what IsElementMarkedAsCorrect looks for, so printed options don't show the key.
        /// Every highlight and every underline element is deleted whatever its value, so underlines
        /// that are not answer marks go too. Only the four red values are recoloured to black
        /// 000000; other colours are kept.
        /// </summary>
        public static void RemoveHighlightAndRedColor(XElement element)
        {
            if (element == null) return;
            element.Descendants(w + "highlight").Remove();
            element.Descendants(w + "u").Remove();
            foreach (var color in element.Descendants(w + "color").ToList())
            {
                string val = ((string)color.Attribute(w + "val") ?? "").ToUpper();
                if (val == "FF0000" || val == "RED" || val == "DARKRED" || val == "ED1C24")
                {
                    color.SetAttributeValue(w + "val", "000000");
                }
            }
        }

        /// <summary>
        /// Opens the bytes as a read-only zip, loads word/document.xml and walks the top-level body
        /// children once as a small state machine. Each element stored in the model is a clone, so
        /// the model stays valid after the archive is disposed. Throws if the main part or w:body
        /// is missing.
        /// </summary>
        public static ParsedExam ParseDocxExam(byte[] docxBytes)
        {
            ParsedExam exam = new ParsedExam();
            using (MemoryStream ms = new MemoryStream(docxBytes))
            using (ZipArchive archive = new ZipArchive(ms, ZipArchiveMode.Read))
            {
                // Only the main part is parsed; styles, numbering, images and other parts are
                // reused later because generation copies the whole original package.
                ZipArchiveEntry docEntry = archive.GetEntry("word/document.xml");
                if (docEntry == null)
                    throw new Exception("Không tìm thấy tệp word/document.xml trong file Word.");

                XDocument xdoc;
                using (var reader = new StreamReader(docEntry.Open(), Encoding.UTF8))
                {
                    xdoc = XDocument.Load(reader);
                }

                XElement body = xdoc.Root?.Element(w + "body");
                if (body == null) throw new Exception("File Word không hợp lệ: Không tìm thấy thẻ <w:body>.");

                // Section breaks inside paragraphs stay with their paragraphs; only the final
                // body-level sectPr is held apart.
                exam.SectPr = body.Elements(w + "sectPr").LastOrDefault();
                // Only direct body children are visited, so questions nested inside tables or
                // content controls are not split out.
                var children = body.Elements().Where(e => e.Name != w + "sectPr").ToList();

                // Leading non-word characters are skipped; "PHẦN II. Trắc nghiệm đúng sai"
                // captures "II" as the part number.
                Regex partRegex = new Regex(@"^\W*(?:PHẦN|PHAN|PART)\s+([IVXLCDM\d]+)\b[\s.:)-]*(.*)$", RegexOptions.IgnoreCase);
                // Accepts an optional marker ("#", "[#]", "<#câu>") and a question word or a bare
                // C before the number, with leading zeros dropped; "Câu 07:" matches. The captured
                // number is not used, because numbering comes from questionCounter.
                Regex questionRegex = new Regex(@"^\W*(?:#\s*|\[#\]\s*|<#câu>\s*)?(?:Câu|CAU|câu|Cau|Question|QUESTION|Bài|BAI|bài|C)\s*0*(\d+)[\s.:)-]*", RegexOptions.IgnoreCase);
                // Accepts only the letters A to D, labelled as "[A]", "(a)", "A.", "A)", "A:",
                // "A)." or "A):"; the letter sits in group 1, 2 or 3 depending on the form, and a
                // bare letter with no punctuation is not an option.
                Regex optionRegex = new Regex(@"^[\t\s]*(?:\[([A-Da-d])\]\.?|\(([A-Da-d])\)\.?|([A-Da-d])\s*(?:\)\.|\):|[.:)]))\s*(.*)$");

                // currentQ is the open question, not yet added to currentPart; inQuestionsSection
                // turns true at the first part or question heading and never turns back.
                ExamPart currentPart = null;
                QuestionItem currentQ = null;
                bool inQuestionsSection = false;
                int questionCounter = 0;

                for (int i = 0; i < children.Count; i++)
                {
                    XElement child = children[i];
                    string text = GetElementText(child).Trim();

                    // Part headings are tested before questions, and only paragraphs qualify, so a
                    // table whose text starts with a part word is treated as content.
                    var pm = partRegex.Match(text);
                    if (pm.Success && child.Name == w + "p")
                    {
                        inQuestionsSection = true;
                        // Closes the open question into the part it belongs to before switching;
                        // currentPart is non-null here because a question is only ever opened
                        // after a part exists.
                        if (currentQ != null)
                        {
                            FinalizeQuestion(currentQ);
                            currentPart.Questions.Add(currentQ);
                            currentQ = null;
                        }

                        string roman = pm.Groups[1].Value.ToUpper();
                        int pNum = 1;
                        if (roman == "I" || roman == "1") pNum = 1;
                        else if (roman == "II" || roman == "2") pNum = 2;
                        else if (roman == "III" || roman == "3") pNum = 3;
                        else if (roman == "IV" || roman == "4") pNum = 4;

                        // A repeated heading for the same number reuses the existing part, which
                        // keeps the title of its first heading.
                        currentPart = exam.Parts.FirstOrDefault(p => p.PartNumber == pNum);
                        if (currentPart == null)
                        {
                            currentPart = new ExamPart { PartNumber = pNum, Title = text };
                            exam.Parts.Add(currentPart);
                        }
                        // The heading paragraph itself is printed in every version, ahead of the
                        // part's questions.
                        currentPart.HeaderElements.Add(new XElement(child));
                        continue;
                    }

                    var qm = questionRegex.Match(text);
                    if (qm.Success && child.Name == w + "p")
                    {
                        inQuestionsSection = true;
                        // Questions that come before any part heading get an implicit part 1 with
                        // no header elements.
                        if (currentPart == null)
                        {
                            currentPart = new ExamPart { PartNumber = 1, Title = "Phần I" };
                            exam.Parts.Add(currentPart);
                        }
                        if (currentQ != null)
                        {
                            FinalizeQuestion(currentQ);
                            currentPart.Questions.Add(currentQ);
                        }
                        // The counter runs across parts, so OriginalNumber does not restart at
                        // each part.
                        questionCounter++;
                        currentQ = new QuestionItem
                        {
                            OriginalNumber = questionCounter,
                            Type = currentPart.PartNumber == 2 ? "true_false" : (currentPart.PartNumber == 3 ? "short_answer" : (currentPart.PartNumber == 4 ? "essay" : "single_choice"))
                        };
                        currentQ.IntroElements.Add(new XElement(child));
                        continue;
                    }

                    // Everything before the first heading is preface, tables included.
                    if (!inQuestionsSection)
                    {
                        exam.PrefaceElements.Add(new XElement(child));
                        continue;
                    }

                    // Content between a part heading and that part's first question belongs to the
                    // part header.
                    if (currentPart != null && currentQ == null)
                    {
                        currentPart.HeaderElements.Add(new XElement(child));
                        continue;
                    }

                    if (currentQ != null)
                    {
                        // Short-answer questions never get options, so their tables stay in the
                        // question body. Descendants includes cells of nested tables, and each
                        // cell is tested on its whole text.
                        if (child.Name == w + "tbl" && currentQ.Type != "short_answer")
                        {
                            var cells = child.Descendants(w + "tc").ToList();
                            List<OptionItem> tableOptions = new List<OptionItem>();
                            foreach (var cell in cells)
                            {
                                string cText = GetElementText(cell).Trim();
                                var om = optionRegex.Match(cText);
                                if (om.Success)
                                {
                                    // Table option letters are upper-cased for every type, unlike
                                    // paragraph options, which are lower-cased for true/false.
                                    string letter = (om.Groups[1].Value + om.Groups[2].Value + om.Groups[3].Value).ToUpper();
                                    bool isCorrectHighlight = IsElementMarkedAsCorrect(cell);
                                    tableOptions.Add(new OptionItem { Letter = letter, TableCell = new XElement(cell), IsCorrect = isCorrectHighlight });
                                }
                            }
                            // With fewer than two option cells the table is not an option table;
                            // since it is not a paragraph, it ends up as intro or option content
                            // below.
                            if (tableOptions.Count >= 2)
                            {
                                // The whole table is kept once as a layout; generation refills its
                                // cells by position with the shuffled options.
                                currentQ.TableContainer = new XElement(child);
                                // Appended after any paragraph options the question already has,
                                // so mixed layouts keep source order in Options.
                                currentQ.Options.AddRange(tableOptions);
                                continue;
                            }
                        }

                        // A paragraph that matches the option pattern starts a new option; later
                        // non-option elements attach to it.
                        if (child.Name == w + "p" && currentQ.Type != "short_answer")
                        {
                            var om = optionRegex.Match(text);
                            if (om.Success)
                            {
                                string letter = om.Groups[1].Value + om.Groups[2].Value + om.Groups[3].Value;
                                if (currentQ.Type != "true_false") letter = letter.ToUpper();
                                else letter = letter.ToLower();

                                bool isCorrectHighlight = IsElementMarkedAsCorrect(child);
                                currentQ.Options.Add(new OptionItem { Letter = letter, Elements = new List<XElement> { new XElement(child) }, IsCorrect = isCorrectHighlight });
                                continue;
                            }
                        }

                        // Non-option elements before the first option extend the intro; after that
                        // they join the last option, so multi-paragraph options and their images
                        // move together when shuffled.
                        if (currentQ.Options.Count == 0)
                        {
                            currentQ.IntroElements.Add(new XElement(child));
                        }
                        else
                        {
                            currentQ.Options.Last().Elements.Add(new XElement(child));
                        }
                    }
                }

                // Flushes the last open question; currentPart is set whenever currentQ is.
                if (currentQ != null)
                {
                    FinalizeQuestion(currentQ);
                    currentPart.Questions.Add(currentQ);
                }
            }
            // Drops parts with neither questions nor header elements and sorts by number, so parts
            // print in number order whatever their order in the source.
            exam.Parts = exam.Parts.Where(p => p.Questions.Count > 0 || p.HeaderElements.Count > 0).OrderBy(p => p.PartNumber).ToList();
            return exam;
        }

        /// <summary>
        /// Derives CorrectAnswer from the formatting marks according to Type; essay questions get
        /// no answer and keep the empty string.
        /// </summary>
        private static void FinalizeQuestion(QuestionItem q)
        {
            if (q.Type == "single_choice")
            {
                // If several options are marked, the first one in source order wins; with none
                // marked, CorrectAnswer stays empty.
                var correct = q.Options.FirstOrDefault(o => o.IsCorrect);
                if (correct != null)
                {
                    q.CorrectAnswer = correct.Letter.ToUpper();
                }
            }
            else if (q.Type == "true_false")
            {
                // Four fixed slots that default to "S"; with options 1 and 3 marked the result is
                // "Đ|S|Đ|S". Options past the fourth are ignored, and missing ones stay "S".
                string[] ans = new string[4] { "S", "S", "S", "S" };
                for (int j = 0; j < q.Options.Count && j < 4; j++)
                {
                    if (q.Options[j].IsCorrect)
                    {
                        ans[j] = "Đ";
                    }
                }
                q.CorrectAnswer = string.Join("|", ans);
            }
            else if (q.Type == "short_answer")
            {
                // Nhận diện câu trả lời ngắn theo chữ tô màu nền, chữ màu đỏ hoặc gạch chân
                foreach (var introEl in q.IntroElements)
                {
                    // The answer is the text of the first marked run that is not blank, searched
                    // over the intro elements in order; an answer split over several marked runs
                    // yields only the first run's text.
                    foreach (var r in introEl.Descendants(w + "r"))
                    {
                        if (IsElementMarkedAsCorrect(r))
                        {
                            string ansVal = GetElementText(r).Trim();
                            if (!string.IsNullOrEmpty(ansVal))
                            {
                                q.CorrectAnswer = ansVal;
                                break;
                            }
                        }
                    }
                    // Stops at the first intro element that produced an answer.
                    if (!string.IsNullOrEmpty(q.CorrectAnswer)) break;
                }
            }
        }

        /// <summary>
        /// Writes soLuongDe versions into thuMucLuu and returns their keys. kieuTron 1 shuffles
        /// questions and options, 2 questions only, 3 options only, and any other value keeps
        /// source order. With chenTieuDe, the header strings fill a generated header, replacing
        /// blanks with defaults; tieuDe also names the files. parsed must come from originalBytes,
        /// because cloned elements keep relationship ids (for example of images) that resolve only
        /// inside that package.
        /// </summary>
        public static List<ShuffledExamKey> ShuffleAndGenerateAllExams(
            byte[] originalBytes, ParsedExam parsed,
            int soLuongDe, int kieuTron,
            string soGD, string truong, string tieuDe, string monThi, string namHoc, string thoiGian,
            string thuMucLuu, bool chenTieuDe = true)
        {
            List<ShuffledExamKey> allKeys = new List<ShuffledExamKey>();
            // New labels are assigned by position from these arrays: upper case with "." for most
            // types, lower case with ")" for true/false.
            string[] letters = new string[] { "A", "B", "C", "D" };
            string[] lowerLetters = new string[] { "a", "b", "c", "d" };

            // Unlike the parsing pattern, this one has no leading \W*, so it must match at the
            // very start of a text node. Its match includes the trailing spaces and punctuation,
            // so "Câu 07:  Tính" becomes "Câu 3. Tính".
            Regex questionRegex = new Regex(@"^(?:#\s*|\[#\]\s*|<#câu>\s*)?(?:Câu|CAU|câu|Cau|Question|QUESTION|Bài|BAI|bài|C)\s*0*(\d+)[\s.:)-]*", RegexOptions.IgnoreCase);
            // Matches the label only, so relabelling keeps the option's text.
            Regex optionRegex = new Regex(@"^[\t\s]*(?:\[([A-Da-d])\]\.?|\(([A-Da-d])\)\.?|([A-Da-d])\s*(?:\)\.|\):|[.:)]))\s*");

            for (int dIdx = 0; dIdx < soLuongDe; dIdx++)
            {
                // Codes run 101, 102, … in generation order.
                int maDe = 101 + dIdx;
                // The clock term makes orders differ between runs, so a version cannot be
                // regenerated from its code alone.
                Random rnd = new Random(maDe * 1000 + dIdx * 37 + (int)DateTime.Now.Ticks % 10000);

                ShuffledExamKey key = new ShuffledExamKey { MaDe = maDe };

                using (MemoryStream ms = new MemoryStream())
                {
                    // The original bytes are copied into an expandable stream so Update mode can
                    // rewrite the main part; every other package part is carried over unchanged.
                    ms.Write(originalBytes, 0, originalBytes.Length);
                    ms.Position = 0;

                    // leaveOpen keeps ms usable after the archive is disposed; disposal writes the
                    // finished zip into ms, which is why the bytes are read only after this block.
                    using (ZipArchive archive = new ZipArchive(ms, ZipArchiveMode.Update, true))
                    {
                        ZipArchiveEntry docEntry = archive.GetEntry("word/document.xml");
                        // continue skips the rest of this version: no file is written and no key
                        // is added.
                        if (docEntry == null) continue;

                        XDocument xdoc;
                        using (var reader = new StreamReader(docEntry.Open(), Encoding.UTF8))
                        {
                            xdoc = XDocument.Load(reader);
                        }

                        XElement body = xdoc.Root?.Element(w + "body");
                        if (body == null) continue;
                        // RemoveAll clears the body's children and attributes; the new body is
                        // built entirely from the parsed model.
                        body.RemoveAll();

                        // Subject and year input that already contains its label is kept as is,
                        // else the label is prefixed: "Toán" gives "ĐỀ THI MÔN: TOÁN", and "2025 -
                        // 2026" gives "NĂM HỌC 2025 - 2026".
                        if (chenTieuDe)
                        {
                            // TẠO TIÊU ĐỀ SỞ GD & TT CHUẨN QUỐC GIA VỚI CÁC THUỘC TÍNH ĐƯỢC CẬP NHẬT TỪ GIAO DIỆN
                            var headerNodes = CreateOfficialExamHeaderNodes(new HeaderInfo
                            {
                                DepartmentName = string.IsNullOrWhiteSpace(soGD) ? "SỞ GIÁO DỤC VÀ ĐÀO TẠO" : soGD.Trim(),
                                SchoolOrCity = string.IsNullOrWhiteSpace(truong) ? "HẢI PHÒNG" : truong.Trim(),
                                ExamTitle = string.IsNullOrWhiteSpace(tieuDe) ? "KIỂM TRA KHẢO SÁT CHẤT LƯỢNG" : tieuDe.Trim(),
                                SubjectName = string.IsNullOrWhiteSpace(monThi) ? "ĐỀ THI MÔN: TOÁN" : (monThi.ToUpper().Contains("ĐỀ THI MÔN") ? monThi.Trim().ToUpper() : $"ĐỀ THI MÔN: {monThi.Trim().ToUpper()}"),
                                SchoolYear = string.IsNullOrWhiteSpace(namHoc) ? "NĂM HỌC 2025 - 2026" : (namHoc.ToUpper().Contains("NĂM HỌC") ? namHoc.Trim().ToUpper() : $"NĂM HỌC {namHoc.Trim().ToUpper()}"),
                                Duration = string.IsNullOrWhiteSpace(thoiGian) ? "90" : thoiGian.Trim()
                            }, maDe, parsed.TotalQuestions);

                            foreach (var headerEl in headerNodes)
                            {
                                body.Add(headerEl);
                            }

                            // Preface tables holding any of these phrases (case-sensitive) are
                            // dropped because the generated header replaces them; paragraphs and
                            // other tables are copied.
                            foreach (var child in parsed.PrefaceElements)
                            {
                                string text = GetElementText(child);
                                // Loại bỏ bảng tiêu đề gốc chứa "Mã đề", thông tin thí sinh hoặc tên Sở GD vì đã chèn header tự động mới
                                if (child.Name == w + "tbl" && (text.Contains("Mã đề") || text.Contains("thí sinh") || text.Contains("GIÁO DỤC") || text.Contains("GIAO DUC")))
                                {
                                    continue;
                                }
                                body.Add(new XElement(child));
                            }
                        }
                        else
                        {
                            // Each preface element gets at most one replacement: the first
                            // version-code label with its digits becomes "Mã đề thi " followed by
                            // this version's code, such as 101.
                            foreach (var child in parsed.PrefaceElements)
                            {
                                XElement cloned = new XElement(child);
                                ReplaceTextInElement(cloned, new Regex(@"M\u00E3\s+(?:\u0111\u1EC1)?(?:\s+thi)?\s*[:\s]*\d+", RegexOptions.IgnoreCase), "Mã đề thi " + maDe);
                                body.Add(cloned);
                            }
                        }

                        // Numbers run on across parts; the key page and the master key assume this
                        // when they start part 2 at KeyP1.Count + 1.
                        int printedIndex = 1;
                        foreach (var part in parsed.Parts)
                        {
                            foreach (var hEl in part.HeaderElements)
                            {
                                body.Add(new XElement(hEl));
                            }

                            // A copy, so shuffling never reorders the parsed model that every
                            // version reads.
                            List<QuestionItem> qList = part.Questions.Select(q => q).ToList();
                            // Questions are shuffled only within their own part; parts keep their
                            // order.
                            if ((kieuTron == 1 || kieuTron == 2) && qList.Count > 1)
                            {
                                ShuffleList(qList, rnd);
                            }

                            for (int qi = 0; qi < qList.Count; qi++)
                            {
                                QuestionItem q = qList[qi];
                                int newNum = printedIndex++;

                                // Only the first intro element is renumbered, and only one attempt
                                // is made even if it finds no number.
                                bool numberReplaced = false;
                                foreach (var introEl in q.IntroElements)
                                {
                                    XElement cloned = new XElement(introEl);
                                    if (!numberReplaced)
                                    {
                                        ReplaceTextInElement(cloned, questionRegex, $"Câu {newNum}. ");
                                        numberReplaced = true;
                                    }
                                    if (q.Type == "short_answer")
                                    {
                                        // The marked runs hold the short answer, so they are left
                                        // out of the copied intro, and any highlight, underline
                                        // and red left are stripped too.
                                        cloned.Descendants(w + "r").Where(IsElementMarkedAsCorrect).ToList().Remove();
                                        RemoveHighlightAndRedColor(cloned);
                                    }
                                    body.Add(cloned);
                                }

                                // Copied for the same reason as qList; true/false options are
                                // shuffled too, and their key follows the new order.
                                var shuffledOptions = q.Options.Select(o => o).ToList();
                                if ((kieuTron == 1 || kieuTron == 3) && shuffledOptions.Count > 1 && q.Type != "short_answer" && q.Type != "essay")
                                {
                                    ShuffleList(shuffledOptions, rnd);
                                }

                                // Table path: cells of the cloned table are refilled by index over
                                // all its cells, so the nth cell receives the nth shuffled option,
                                // up to the smaller of the two counts.
                                if (q.TableContainer != null && shuffledOptions.Count > 0)
                                {
                                    XElement tbl = new XElement(q.TableContainer);
                                    var tds = tbl.Descendants(w + "tc").ToList();
                                    for (int o = 0; o < shuffledOptions.Count && o < tds.Count; o++)
                                    {
                                        OptionItem opt = shuffledOptions[o];
                                        // Letters are reassigned by position, not kept from the
                                        // source. True/false options print as "a)", others as
                                        // "A."; as in the key below, an option past the fourth
                                        // keeps its own label.
                                        string newLet = o >= letters.Length ? null : q.Type == "true_false" ? lowerLetters[o] : letters[o];
                                        string newLetText = q.Type == "true_false" ? newLet + ")" : newLet + ".";
                                        XElement td = tds[o];

                                        // RemoveNodes also drops the cell's own properties, and
                                        // the copy brings those of the option's source cell, so
                                        // width and shading move with the option. A position whose
                                        // option has no source cell keeps the template cell
                                        // unchanged.
                                        if (opt.TableCell != null)
                                        {
                                            td.RemoveNodes();
                                            foreach (var optNode in opt.TableCell.Nodes())
                                            {
                                                if (optNode is XElement xe) td.Add(new XElement(xe));
                                                else td.Add(optNode);
                                            }
                                            // The label is relabelled before the marks are
                                            // stripped; e.g. a source "C. 5" placed first prints
                                            // as "A. 5".
                                            if (newLet != null) ReplaceTextInElement(td, optionRegex, newLetText + " ");
                                            RemoveHighlightAndRedColor(td);
                                        }
                                    }
                                    body.Add(tbl);
                                }
                                else if (shuffledOptions.Count > 0)
                                {
                                    // Paragraph path: only the first element of each option is
                                    // relabelled, but marks are stripped from all of its elements.
                                    for (int o = 0; o < shuffledOptions.Count; o++)
                                    {
                                        OptionItem opt = shuffledOptions[o];
                                        string newLet = o >= letters.Length ? null : q.Type == "true_false" ? lowerLetters[o] : letters[o];
                                        string newLetText = q.Type == "true_false" ? newLet + ")" : newLet + ".";

                                        bool replacedOptText = false;
                                        foreach (var optEl in opt.Elements)
                                        {
                                            XElement cloned = new XElement(optEl);
                                            if (!replacedOptText && newLet != null)
                                            {
                                                ReplaceTextInElement(cloned, optionRegex, newLetText + " ");
                                                replacedOptText = true;
                                            }
                                            RemoveHighlightAndRedColor(cloned);
                                            body.Add(cloned);
                                        }
                                    }
                                }

                                // Dò đáp án trong để ghép vào Key xuất file Word
                                if (q.Type == "single_choice")
                                {
                                    // The key letter is the correct option's new position; if its
                                    // original C option moves to the front, the key is "A". No
                                    // marked option, or a position past D, gives an empty entry.
                                    int correctIdx = shuffledOptions.FindIndex(o => o.IsCorrect);
                                    if (correctIdx >= 0 && correctIdx < letters.Length)
                                        key.KeyP1.Add(letters[correctIdx]);
                                    else
                                        key.KeyP1.Add("");
                                }
                                else if (q.Type == "true_false")
                                {
                                    // Built from every shuffled option, not capped at four as in
                                    // FinalizeQuestion; shuffled marks Đ, S, S, Đ give "Đ|S|S|Đ".
                                    string[] ansArr = new string[shuffledOptions.Count];
                                    for (int ai = 0; ai < shuffledOptions.Count; ai++)
                                    {
                                        ansArr[ai] = shuffledOptions[ai].IsCorrect ? "Đ" : "S";
                                    }
                                    key.KeyP2.Add(string.Join("|", ansArr));
                                }
                                else if (q.Type == "short_answer")
                                {
                                    // Short answers don't depend on order, so the parse-time
                                    // answer is reused; essays add nothing to any key list.
                                    key.KeyP3.Add(q.CorrectAnswer);
                                }
                            }
                        }

                        // The end block and the key page are written into the same document, so
                        // each version file carries its own key after a page break.
                        body.Add(CreateEndOfExamNodes());
                        body.Add(CreateAnswerKeyPageNodes(maDe, key.KeyP1, key.KeyP2, key.KeyP3));

                        // Appended last because the body-level section properties must be the
                        // final child of w:body.
                        if (parsed.SectPr != null)
                        {
                            body.Add(new XElement(parsed.SectPr));
                        }

                        // Deleting and recreating the entry replaces the part entirely with the
                        // newly saved XML.
                        docEntry.Delete();
                        var newEntry = archive.CreateEntry("word/document.xml", CompressionLevel.Optimal);
                        using (var writer = new StreamWriter(newEntry.Open(), Encoding.UTF8))
                        {
                            xdoc.Save(writer);
                        }
                    }

                    // Lưu file .docx
                    string safeName = string.Join("_", tieuDe.Split(Path.GetInvalidFileNameChars()));
                    // Invalid file-name characters in tieuDe are replaced by "_", so "KT: Toán"
                    // gives "KT_ Toán - Ma de 101.docx".
                    string svPath = Path.Combine(thuMucLuu, $"{safeName} - Ma de {maDe}.docx");
                    File.WriteAllBytes(svPath, ms.ToArray());
                }
                // A key is recorded only after its version file has been written.
                allKeys.Add(key);
            }
            // Runs once after all versions, from the collected keys.
            CreateMasterAnswerKeyDocx(allKeys, thuMucLuu);
            return allKeys;
        }

        /// <summary>
        /// In-place Fisher–Yates shuffle. For each n from Count−1 down to 1, position n swaps with
        /// a random index in 0..n, so with three items index 2 swaps with one of 0–2, then index 1
        /// with 0 or 1.
        /// </summary>
        private static void ShuffleList<T>(IList<T> list, Random rnd)
        {
            int n = list.Count;
            while (n > 1)
            {
                n--;
                int k = rnd.Next(n + 1);
                T value = list[k];
                list[k] = list[n];
                list[n] = value;
            }
        }

        // PHẦN KẾT THÚC ĐỀ THI CÓ DẤU ------------- HẾT ------------- VÀ HƯỚNG DẪN THÍ SINH
        private static List<XElement> CreateEndOfExamNodes()
        {
            // Returns a blank paragraph, a centred bold "HẾT" line at 14 pt (sz 28), an
            // instruction paragraph indented 1440 twips (one inch), and a borderless table with
            // one cell per invigilator signature.
            List<XElement> nodes = new List<XElement>();
            nodes.Add(new XElement(w + "p"));
            nodes.Add(new XElement(w + "p",
                new XElement(w + "pPr",
                    new XElement(w + "jc", new XAttribute(w + "val", "center")),
                    new XElement(w + "spacing", new XAttribute(w + "before", "180"), new XAttribute(w + "after", "120"))
                ),
                new XElement(w + "r",
                    new XElement(w + "rPr",
                        new XElement(w + "rFonts", new XAttribute(w + "ascii", "Times New Roman"), new XAttribute(w + "hAnsi", "Times New Roman")),
                        new XElement(w + "b"),
                        new XElement(w + "sz", new XAttribute(w + "val", "28"))
                    ),
                    new XElement(w + "t", "------------- HẾT -------------")
                )
            ));
            nodes.Add(new XElement(w + "p",
                new XElement(w + "pPr",
                    new XElement(w + "ind", new XAttribute(w + "left", "1440")),
                    new XElement(w + "spacing", new XAttribute(w + "before", "60"), new XAttribute(w + "after", "60"))
                ),
                new XElement(w + "r",
                    new XElement(w + "rPr",
                        new XElement(w + "rFonts", new XAttribute(w + "ascii", "Times New Roman"), new XAttribute(w + "hAnsi", "Times New Roman")),
                        new XElement(w + "i"),
                        new XElement(w + "sz", new XAttribute(w + "val", "24"))
                    ),
                    new XElement(w + "t", "- Thí sinh làm bài trên phiếu trả lời trắc nghiệm, không sử dụng tài liệu.\n- Cán bộ coi thi không giải thích gì thêm.")
                )
            ));

            // A pct width of 5000 is in fiftieths of a percent, so the table spans the full text
            // width.
            XElement table = new XElement(w + "tbl",
                new XElement(w + "tblPr",
                    new XElement(w + "tblW", new XAttribute(w + "w", "5000"), new XAttribute(w + "type", "pct")),
                    new XElement(w + "tblBorders",
                        new XElement(w + "top", new XAttribute(w + "val", "none")),
                        new XElement(w + "left", new XAttribute(w + "val", "none")),
                        new XElement(w + "bottom", new XAttribute(w + "val", "none")),
                        new XElement(w + "right", new XAttribute(w + "val", "none")),
                        new XElement(w + "insideH", new XAttribute(w + "val", "none")),
                        new XElement(w + "insideV", new XAttribute(w + "val", "none"))
                    )
                ),
                new XElement(w + "tr",
                    new XElement(w + "tc",
                        new XElement(w + "tcPr", new XElement(w + "tcW", new XAttribute(w + "w", "4500"), new XAttribute(w + "type", "dxa"))),
                        new XElement(w + "p",
                            new XElement(w + "r",
                                new XElement(w + "rPr", new XElement(w + "rFonts", new XAttribute(w + "ascii", "Times New Roman"), new XAttribute(w + "hAnsi", "Times New Roman")), new XElement(w + "sz", new XAttribute(w + "val", "26"))),
                                new XElement(w + "t", "Cán bộ coi thi số 1: ........................................")
                            )
                        )
                    ),
                    new XElement(w + "tc",
                        new XElement(w + "tcPr", new XElement(w + "tcW", new XAttribute(w + "w", "4500"), new XAttribute(w + "type", "dxa"))),
                        new XElement(w + "p",
                            new XElement(w + "r",
                                new XElement(w + "rPr", new XElement(w + "rFonts", new XAttribute(w + "ascii", "Times New Roman"), new XAttribute(w + "hAnsi", "Times New Roman")), new XElement(w + "sz", new XAttribute(w + "val", "26"))),
                                new XElement(w + "t", "Cán bộ coi thi số 2: ........................................")
                            )
                        )
                    )
                )
            );
            nodes.Add(table);
            return nodes;
        }

        /// <summary>
        /// Builds the key page in each version: a page break, the code and heading lines, then one
        /// table per non-empty key list. Tables are transposed, with questions across the columns;
        /// 12 answers give a 2 × 13 table. The parts' point values are fixed text whatever the
        /// question counts.
        /// </summary>
        private static List<XElement> CreateAnswerKeyPageNodes(int maDe, List<string> k1, List<string> k2, List<string> k3)
        {
            List<XElement> nodes = new List<XElement>();
            nodes.Add(new XElement(w + "p", new XElement(w + "r", new XElement(w + "br", new XAttribute(w + "type", "page")))));

            nodes.Add(new XElement(w + "p",
                new XElement(w + "pPr", new XElement(w + "jc", new XAttribute(w + "val", "center"))),
                new XElement(w + "r",
                    new XElement(w + "rPr",
                        new XElement(w + "rFonts", new XAttribute(w + "ascii", "Times New Roman"), new XAttribute(w + "hAnsi", "Times New Roman")),
                        new XElement(w + "b"),
                        new XElement(w + "sz", new XAttribute(w + "val", "28"))
                    ),
                    new XElement(w + "t", $"Mã đề {maDe}")
                )
            ));
            nodes.Add(new XElement(w + "p",
                new XElement(w + "pPr", new XElement(w + "jc", new XAttribute(w + "val", "center")), new XElement(w + "spacing", new XAttribute(w + "after", "180"))),
                new XElement(w + "r",
                    new XElement(w + "rPr",
                        new XElement(w + "rFonts", new XAttribute(w + "ascii", "Times New Roman"), new XAttribute(w + "hAnsi", "Times New Roman")),
                        new XElement(w + "b"),
                        new XElement(w + "sz", new XAttribute(w + "val", "28"))
                    ),
                    new XElement(w + "t", "HƯỚ NG DẪ N CHẤM VÀ BIỂU ĐIỂM")
                )
            ));

            // Part 1 is numbered from 1; with 12 single-choice and 4 true/false questions, part 2
            // is numbered 13–16 and part 3 starts at 17.
            if (k1.Count > 0)
            {
                nodes.Add(CreateTextPara("Phần 1 (3,0 điểm). Câu trắc nghiệm nhiều phương án lựa chọn.", true));
                nodes.Add(CreateTextPara("Mỗi câu đúng được 0,25 điểm.", false));
                XElement tbl = CreateTable(2, k1.Count + 1);
                SetCellText(tbl, 0, 0, "Câu", true);
                SetCellText(tbl, 1, 0, "Đáp án", true);
                for (int i = 0; i < k1.Count; i++)
                {
                    SetCellText(tbl, 0, i + 1, (i + 1).ToString(), true);
                    SetCellText(tbl, 1, i + 1, k1[i], true);
                }
                nodes.Add(tbl);
                nodes.Add(new XElement(w + "p"));
            }

            if (k2.Count > 0)
            {
                nodes.Add(CreateTextPara("Phần 2 (4,0 điểm). Câu hỏi trắc nghiệm đúng sai.", true));
                nodes.Add(CreateTextPara("Mỗi câu 4 ý đúng được 1,0 điểm. (1 ý: 0,1đ; 2 ý: 0,25đ; 3 ý: 0,5đ; 4 ý: 1,0đ)", false));
                // Five rows: the question number, then one row each for statements a to d.
                XElement tbl = CreateTable(5, k2.Count + 1);
                SetCellText(tbl, 0, 0, "Câu", true);
                SetCellText(tbl, 1, 0, "a", true);
                SetCellText(tbl, 2, 0, "b", true);
                SetCellText(tbl, 3, 0, "c", true);
                SetCellText(tbl, 4, 0, "d", true);
                for (int i = 0; i < k2.Count; i++)
                {
                    int qNum = i + 1;
                    SetCellText(tbl, 0, qNum, (k1.Count + 1 + i).ToString(), true);
                    // Splits a stored string such as "Đ|S|S|Đ" into the four rows; an empty entry
                    // fills blanks, extra items are ignored, and missing items leave their cells
                    // empty.
                    string[] arr = string.IsNullOrEmpty(k2[i]) ? new string[] { "", "", "", "" } : k2[i].Split('|');
                    for (int j = 0; j < 4 && j < arr.Length; j++)
                    {
                        SetCellText(tbl, j + 1, qNum, arr[j], false);
                    }
                }
                nodes.Add(tbl);
                nodes.Add(new XElement(w + "p"));
            }

            if (k3.Count > 0)
            {
                nodes.Add(CreateTextPara("Phần 3 (3,0 điểm). Câu trắc nghiệm trả lời ngắn.", true));
                nodes.Add(CreateTextPara("Mỗi câu đúng được 0,5 điểm.", false));
                XElement tbl = CreateTable(2, k3.Count + 1);
                SetCellText(tbl, 0, 0, "Câu", true);
                SetCellText(tbl, 1, 0, "Đáp án", true);
                for (int i = 0; i < k3.Count; i++)
                {
                    SetCellText(tbl, 0, i + 1, (k1.Count + k2.Count + 1 + i).ToString(), true);
                    SetCellText(tbl, 1, i + 1, k3[i], true);
                }
                nodes.Add(tbl);
                nodes.Add(new XElement(w + "p"));
            }
            return nodes;
        }

        /// <summary>
        /// A false bold passes null, which the XElement constructor skips, so no w:b is written.
        /// </summary>
        private static XElement CreateTextPara(string text, bool bold)
        {
            return new XElement(w + "p",
                new XElement(w + "pPr", new XElement(w + "spacing", new XAttribute(w + "before", "60"), new XAttribute(w + "after", "60"))),
                new XElement(w + "r",
                    new XElement(w + "rPr",
                        new XElement(w + "rFonts", new XAttribute(w + "ascii", "Times New Roman"), new XAttribute(w + "hAnsi", "Times New Roman")),
                        bold ? new XElement(w + "b") : null,
                        new XElement(w + "sz", new XAttribute(w + "val", "26"))
                    ),
                    new XElement(w + "t", text)
                )
            );
        }

        /// <summary>
        /// Each cell gets a 1000-dxa width and one centred empty paragraph; SetCellText relies on
        /// that paragraph existing.
        /// </summary>
        private static XElement CreateTable(int rows, int cols)
        {
            XElement tbl = new XElement(w + "tbl",
                new XElement(w + "tblPr",
                    new XElement(w + "tblW", new XAttribute(w + "w", "5000"), new XAttribute(w + "type", "pct")),
                    new XElement(w + "jc", new XAttribute(w + "val", "center")),
                    new XElement(w + "tblBorders",
                        new XElement(w + "top", new XAttribute(w + "val", "single"), new XAttribute(w + "sz", "4"), new XAttribute(w + "color", "auto")),
                        new XElement(w + "left", new XAttribute(w + "val", "single"), new XAttribute(w + "sz", "4"), new XAttribute(w + "color", "auto")),
                        new XElement(w + "bottom", new XAttribute(w + "val", "single"), new XAttribute(w + "sz", "4"), new XAttribute(w + "color", "auto")),
                        new XElement(w + "right", new XAttribute(w + "val", "single"), new XAttribute(w + "sz", "4"), new XAttribute(w + "color", "auto")),
                        new XElement(w + "insideH", new XAttribute(w + "val", "single"), new XAttribute(w + "sz", "4"), new XAttribute(w + "color", "auto")),
                        new XElement(w + "insideV", new XAttribute(w + "val", "single"), new XAttribute(w + "sz", "4"), new XAttribute(w + "color", "auto"))
                    )
                )
            );
            for (int r = 0; r < rows; r++)
            {
                XElement row = new XElement(w + "tr");
                for (int c = 0; c < cols; c++)
                {
                    row.Add(new XElement(w + "tc",
                        new XElement(w + "tcPr", new XElement(w + "tcW", new XAttribute(w + "w", "1000"), new XAttribute(w + "type", "dxa"))),
                        new XElement(w + "p", new XElement(w + "pPr", new XElement(w + "jc", new XAttribute(w + "val", "center"))))
                    ));
                }
                tbl.Add(row);
            }
            return tbl;
        }

        /// <summary>
        /// Row and column are zero-based; out-of-range positions are ignored silently. The cell's
        /// first paragraph is cleared and refilled with one centred run at 13 pt (sz 26).
        /// </summary>
        private static void SetCellText(XElement tbl, int row, int col, string text, bool bold)
        {
            var rows = tbl.Elements(w + "tr").ToList();
            if (row >= rows.Count) return;
            var cells = rows[row].Elements(w + "tc").ToList();
            if (col >= cells.Count) return;
            var cell = cells[col].Element(w + "p");
            if (cell != null)
            {
                cell.RemoveNodes();
                cell.Add(new XElement(w + "pPr", new XElement(w + "jc", new XAttribute(w + "val", "center"))));
                cell.Add(new XElement(w + "r",
                    new XElement(w + "rPr",
                        new XElement(w + "rFonts", new XAttribute(w + "ascii", "Times New Roman"), new XAttribute(w + "hAnsi", "Times New Roman")),
                        bold ? new XElement(w + "b") : null,
                        new XElement(w + "sz", new XAttribute(w + "val", "26"))
                    ),
                    new XElement(w + "t", text ?? "")
                ));
            }
        }

        /// <summary>
        /// Builds one combined key in a new document of the running Word application. Each version
        /// gets a title, a red code line and a table set for each non-empty part. Saves it as
        /// DAP_AN_TONG_HOP.docx in folderPath. Any exception is swallowed, so version files already
        /// written are unaffected and the caller is not told.
        /// </summary>
        private static void CreateMasterAnswerKeyDocx(List<ShuffledExamKey> allKeys, string folderPath)
        {
            try
            {
                var doc = Globals.ThisAddIn.Application.Documents.Add();
                foreach (var key in allKeys)
                {
                    // Each block is added as a new paragraph at the end of the document content
                    // and then formatted through its range.
                    var titlePara = doc.Content.Paragraphs.Add();
                    titlePara.Range.Text = "ĐÁP ÁN, HƯỚ NG DẪ N";
                    titlePara.Range.Font.Bold = 1;
                    titlePara.Range.Font.Size = 14;
                    titlePara.Range.Font.ColorIndex = Microsoft.Office.Interop.Word.WdColorIndex.wdBlack;
                    titlePara.Range.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphCenter;
                    titlePara.Range.InsertParagraphAfter();

                    var ctPara = doc.Content.Paragraphs.Add();
                    ctPara.Range.Text = $"MÃ {key.MaDe}";
                    ctPara.Range.Font.Bold = 1;
                    ctPara.Range.Font.Size = 13;
                    ctPara.Range.Font.ColorIndex = Microsoft.Office.Interop.Word.WdColorIndex.wdRed;
                    ctPara.Range.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphCenter;
                    ctPara.Range.InsertParagraphAfter();

                    // Each part starts after the earlier parts' questions, as the versions number
                    // them.
                    if (key.KeyP1.Count > 0) DrawMasterTableWord(doc, "Phần I", key.KeyP1, 1);
                    if (key.KeyP2.Count > 0) DrawMasterTableWord(doc, "Phần II", key.KeyP2, key.KeyP1.Count + 1);
                    if (key.KeyP3.Count > 0) DrawMasterTableWord(doc, "Phần III", key.KeyP3, key.KeyP1.Count + key.KeyP2.Count + 1);

                    doc.Content.InsertParagraphAfter();
                }
                string filePath = Path.Combine(folderPath, "DAP_AN_TONG_HOP.docx");
                // SaveAs2 has already written the file, so closing without saving discards
                // nothing; a failed save still closes the document.
                try { doc.SaveAs2(filePath); }
                finally { doc.Close(Microsoft.Office.Interop.Word.WdSaveOptions.wdDoNotSaveChanges); }
            }
            catch { }
        }

        /// <summary>
        /// Writes a blue part label, then tables of at most 15 answer columns plus a label column.
        /// With 22 keys, Ceiling gives two tables of 15 and 7 answers, and the second is numbered
        /// from startQ + 15. Word cell indexes are 1-based, so column 1 holds the labels and answer
        /// i goes to column i + 2.
        /// </summary>
        private static void DrawMasterTableWord(Microsoft.Office.Interop.Word.Document doc, string partName, List<string> keys, int startQ)
        {
            var p = doc.Content.Paragraphs.Add();
            p.Range.Text = partName;
            p.Range.Font.Bold = 1;
            p.Range.Font.ColorIndex = Microsoft.Office.Interop.Word.WdColorIndex.wdBlue;
            p.Range.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphLeft;
            p.Range.InsertParagraphAfter();

            int colsPerTable = 15;
            int totalKeys = keys.Count;
            int tableCount = (int)Math.Ceiling((double)totalKeys / colsPerTable);

            for (int b = 0; b < tableCount; b++)
            {
                int itemsInThis = Math.Min(colsPerTable, totalKeys - b * colsPerTable);
                // Each table is anchored on a freshly appended paragraph, so it comes after the
                // previous table.
                var tbl = doc.Tables.Add(doc.Content.Paragraphs.Add().Range, 2, itemsInThis + 1);
                tbl.Borders.Enable = 1;
                tbl.Range.Font.Name = "Times New Roman";
                tbl.Range.Font.Size = 11;
                tbl.Range.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphCenter;

                tbl.Cell(1, 1).Range.Text = "Câu";
                tbl.Cell(1, 1).Range.Font.Bold = 1;
                tbl.Cell(2, 1).Range.Text = "Đáp án";
                tbl.Cell(2, 1).Range.Font.Bold = 1;

                for (int i = 0; i < itemsInThis; i++)
                {
                    int q = b * colsPerTable + i;
                    tbl.Cell(1, i + 2).Range.Text = (startQ + q).ToString();
                    tbl.Cell(1, i + 2).Range.Font.Bold = 1;
                    tbl.Cell(2, i + 2).Range.Text = keys[q];
                    tbl.Cell(2, i + 2).Range.Font.Bold = 1;
                    tbl.Cell(2, i + 2).Range.Font.ColorIndex = Microsoft.Office.Interop.Word.WdColorIndex.wdRed;
                }
                doc.Content.InsertParagraphAfter();
            }
        }
    }
}
