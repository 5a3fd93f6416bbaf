/*
 * Converts a Markdown string into a StackPanel of UWP XAML elements, one child per recognised
 * block. RenderMarkdown walks the lines once and tries each block kind in a fixed order: fenced
 * code, display formulas, block quotes, pipe tables, blank lines, headings, task items, bullet
 * items, ordered items, horizontal rules, and finally plain paragraphs. Each block builder passes
 * its text to ParseInlineFormatting, which turns code spans, inline math, links and emphasis into
 * Runs. An optional pre-pass, NormalizeCompactMarkdown, splits run-together headings, list items
 * and tables onto separate lines, leaving fenced code, display math and protected inline spans
 * untouched. The public FindCodeSpans group finds code regions by character offset, and all
 * colours come from application theme resources with fixed fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Media;
using Windows.UI;
using EVNOVIO.Models;
using EVNOVIO.Services;

namespace EVNOVIO.Helpers
{
    /// <summary>
    /// Stateless. Every call builds a new element tree, so the same Markdown can be rendered any
    /// number of times and no elements are shared between results.
    /// </summary>
    public static class MarkdownHelper
    {
        /// <summary>
        /// Null or empty input yields an empty panel. fontSize is the base size that headings,
        /// formulas and code scale from. Branches that consume several lines move i forward
        /// themselves and leave it on the last line they used, so the loop's own i++ starts the
        /// next block on the following line.
        /// </summary>
        public static StackPanel RenderMarkdown(string markdown, double fontSize = 14, bool normalizeCompactMarkdown = false)
        {
            var panel = new StackPanel();

            if (string.IsNullOrEmpty(markdown))
                return panel;

            // Normalisation runs on the whole text before splitting, because it can turn one
            // source line into several.
            var normalizedMarkdown = normalizeCompactMarkdown
                ? NormalizeCompactMarkdown(markdown)
                : markdown;
            // Only '\n' is used as the separator. A '\r' left over from CRLF input is stripped
            // from each line with TrimEnd, so raw and normalised input take the same path.
            var lines = normalizedMarkdown.Split('\n');

            for (int i = 0; i < lines.Length; i++)
            {
                var currentLine = lines[i].TrimEnd('\r');

                // Fences are tested first so that lines inside code beginning with '#', '>', '|'
                // or '-' are never read as other blocks.
                if (TryGetFenceStart(currentLine, out var fence, out var language))
                {
                    var code = new List<string>();
                    // Skip the opening fence line. Collection stops at a line of the same fence
                    // character that is at least as long. If no such line exists, everything to
                    // the end of the input becomes code.
                    i++;
                    while (i < lines.Length && !IsFenceClose(lines[i].TrimEnd('\r'), fence))
                    {
                        code.Add(lines[i].TrimEnd('\r'));
                        i++;
                    }

                    // i now rests on the closing fence line (or on lines.Length), so the loop
                    // increment steps past it.
                    panel.Children.Add(CreateCodeBlock(string.Join("\n", code), language, fontSize));
                    continue;
                }

                // formulaEnd is the index of the last line the formula used: the same line for
                // "$$x$$", or the closing delimiter line for multi-line math.
                if (TryGetDisplayFormula(lines, i, out var formula, out var formulaEnd))
                {
                    panel.Children.Add(CreateDisplayFormula(formula, fontSize));
                    i = formulaEnd;
                    continue;
                }

                // Consecutive lines whose first non-blank character is '>' merge into one quote.
                // The markers are stripped, and the lines are joined with '\n' into a single
                // TextBlock.
                if (currentLine.TrimStart().StartsWith(">"))
                {
                    var quoteLines = new List<string>();
                    while (i < lines.Length && lines[i].TrimEnd('\r').TrimStart().StartsWith(">"))
                    {
                        quoteLines.Add(GetQuoteText(lines[i].TrimEnd('\r')));
                        i++;
                    }
                    // The while loop stops one line past the last quote line, so step back once to
                    // let the for increment land on that line.
                    i--;
                    panel.Children.Add(CreateBlockQuote(string.Join("\n", quoteLines), fontSize));
                    continue;
                }

                // A table is a line with at least two cells followed by a separator row, e.g.
                // "Name | Age" then "--- | :---:". Both tests use GetTableCells, so escaped pipes
                // and pipes inside code, math or links do not count as cell breaks.
                if (i + 1 < lines.Length && IsTableRow(currentLine) && IsTableSeparator(lines[i + 1].TrimEnd('\r')))
                {
                    var headers = GetTableCells(currentLine);
                    var alignmentCells = GetTableCells(lines[i + 1].TrimEnd('\r'));

                    // If the header and separator cell counts differ, no table is built. The
                    // header line then drops to the later branches, usually becoming a paragraph.
                    if (headers.Count == alignmentCells.Count)
                    {
                        var rows = new List<IList<string>> { headers };
                        i += 2;

                        while (i < lines.Length && IsTableRow(lines[i].TrimEnd('\r')))
                        {
                            var row = GetTableCells(lines[i].TrimEnd('\r'));
                            // A body row with a different cell count ends the table. After the i--
                            // below, that row is processed again as an ordinary line.
                            if (row.Count != headers.Count)
                            {
                                break;
                            }

                            rows.Add(row);
                            i++;
                        }

                        panel.Children.Add(CreateTable(rows, headers.Count, fontSize));
                        // The while loop leaves i on the first line that is not part of the table,
                        // so step back so the for increment reaches it.
                        i--;
                        continue;
                    }
                }

                // A blank line becomes an empty TextBlock at 43% of the base size, e.g. about 6
                // for base 14. It acts as a small gap.
                if (string.IsNullOrWhiteSpace(currentLine))
                {
                    // 空行使用较小间距
                    panel.Children.Add(new TextBlock { Text = "", FontSize = fontSize * 0.43 });
                    continue;
                }

                // 处理标题
                var headerMatch = Regex.Match(currentLine, @"^(#{1,6})\s+(.+)$");
                // The regex needs one to six '#' followed by whitespace. "#Title" is therefore a
                // paragraph unless compact normalisation has inserted the space.
                if (headerMatch.Success)
                {
                    var level = headerMatch.Groups[1].Value.Length;
                    var text = headerMatch.Groups[2].Value;
                    panel.Children.Add(CreateHeader(text, level, fontSize));
                    continue;
                }

                // Task items are checked before bullets because "- [ ] text" also starts with "-
                // ".
                if (IsTaskListItem(currentLine))
                {
                    panel.Children.Add(CreateTaskListItem(currentLine, fontSize));
                    continue;
                }

                // 处理无序列表
                if (currentLine.StartsWith("- ") || currentLine.StartsWith("* "))
                {
                    // Only "- " and "* " at column 0 count as bullets. Substring(2) drops the
                    // marker and its single space.
                    var listText = currentLine.Substring(2);
                    panel.Children.Add(CreateBulletItem(listText, fontSize));
                    continue;
                }

                // 处理有序列表
                if (IsOrderedListItem(currentLine))
                {
                    // IsOrderedListItem has already confirmed the pattern, so this match succeeds.
                    // The number is kept as written, so "7." shows "7." whatever its position in
                    // the list.
                    var match = Regex.Match(currentLine, @"^(\d+)\.\s+(.+)$");
                    var number = match.Groups[1].Value;
                    var text = match.Groups[2].Value;
                    panel.Children.Add(CreateOrderedItem(text, number + ".", fontSize));
                    continue;
                }

                // Only rule forms that do not start with "- " or "* " reach this test, such as
                // "---" or "***". A line like "- - -" was already taken as a bullet item with text
                // "- -".
                if (IsHorizontalRule(currentLine))
                {
                    panel.Children.Add(CreateHorizontalRule());
                    continue;
                }

                // 普通文本行
                panel.Children.Add(CreateParagraph(currentLine, fontSize));
            }

            return panel;
        }

        /// <summary>
        /// Pre-pass for text with missing line breaks. Line endings are unified to '\n'. Two modes
        /// are tracked. While activeFence holds an opening fence, lines are copied unchanged until
        /// a matching close. While mathDelimiter holds "$$" or "\]", lines are copied until any
        /// unescaped occurrence of that delimiter. Every other line goes through
        /// NormalizeCompactLine, and a final pass splits heading-plus-table-header lines.
        /// </summary>
        private static string NormalizeCompactMarkdown(string markdown)
        {
            var lines = markdown.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            var normalizedLines = new List<string>();
            var activeFence = string.Empty;
            var mathDelimiter = string.Empty;

            foreach (var rawLine in lines)
            {
                // The trimmed copy is used only for tests. rawLine is what gets stored, so
                // indentation inside code and math is preserved.
                var line = rawLine.TrimStart();

                if (!string.IsNullOrEmpty(activeFence))
                {
                    normalizedLines.Add(rawLine);
                    if (IsFenceClose(line, activeFence)) activeFence = string.Empty;
                    continue;
                }

                if (!string.IsNullOrEmpty(mathDelimiter))
                {
                    normalizedLines.Add(rawLine);
                    // The search starts at column 0, so a closing delimiter anywhere on the line
                    // ends math mode, not only one standing alone.
                    if (FindMathClose(line, 0, mathDelimiter, false) >= 0) mathDelimiter = string.Empty;
                    continue;
                }

                // TryGetFenceStart does its own TrimStart, so rawLine is passed as is. The fence
                // run is remembered so that only a matching close ends fence mode.
                if (TryGetFenceStart(rawLine, out var fence, out _))
                {
                    normalizedLines.Add(rawLine);
                    activeFence = fence;
                    continue;
                }

                // A "$$" line closed on the same line, e.g. "$$x$$", stays in normal mode.
                // Otherwise later lines are math until a line containing "$$".
                if (line.StartsWith("$$") && !IsEscaped(line, 0))
                {
                    normalizedLines.Add(rawLine);
                    if (FindMathClose(line, 2, "$$", false) < 0) mathDelimiter = "$$";
                    continue;
                }

                // Same handling as "$$", but for "\[" … "\]" blocks.
                if (line.StartsWith(@"\[") && !IsEscaped(line, 0))
                {
                    normalizedLines.Add(rawLine);
                    if (FindMathClose(line, 2, @"\]", false) < 0) mathDelimiter = @"\]";
                    continue;
                }

                // Only lines outside code and math reach the compact splitter, which may return
                // text containing new '\n' characters.
                normalizedLines.Add(NormalizeCompactLine(rawLine));
            }

            // This pass runs on the joined text because NormalizeCompactLine may have just moved a
            // separator row onto its own line, placing it next to a heading that carries the
            // header cells.
            return NormalizeHeadingTableHeaders(string.Join("\n", normalizedLines));
        }

        /// <summary>
        /// Where a line is followed by a separator row, tries to split a heading that has table
        /// header cells glued to it. For example, "## Results | Name | Score" followed by "--- |
        /// ---" becomes "## Results" and "| Name | Score", so RenderMarkdown sees a heading and
        /// then a normal header/separator pair.
        /// </summary>
        private static string NormalizeHeadingTableHeaders(string markdown)
        {
            var lines = markdown.Split('\n');
            var normalizedLines = new List<string>();

            for (int i = 0; i < lines.Length; i++)
            {
                // The separator is tested first because it is the cheaper check and it bounds
                // which lines may be split.
                if (i + 1 < lines.Length &&
                    IsTableSeparator(lines[i + 1]) &&
                    TrySplitHeadingTableHeader(lines[i], out var heading, out var header))
                {
                    normalizedLines.Add(heading);
                    normalizedLines.Add(header);
                    continue;
                }

                normalizedLines.Add(lines[i]);
            }

            return string.Join("\n", normalizedLines);
        }

        /// <summary>
        /// Only the first unescaped pipe after the heading marker is tried. If the text before it
        /// is empty, or the text after it has fewer than two cells or only blank cells, the method
        /// returns false without trying later pipes.
        /// </summary>
        private static bool TrySplitHeadingTableHeader(string line, out string heading, out string header)
        {
            heading = null;
            header = null;

            var headingMatch = Regex.Match(line, @"^(#{1,6}\s+)(.+)$");
            if (!headingMatch.Success)
            {
                return false;
            }

            // contentStart is the length of the "#… " prefix, e.g. 3 for "## ". Scanning begins
            // there so the marker itself is never split.
            var contentStart = headingMatch.Groups[1].Length;
            for (int i = contentStart; i < line.Length; i++)
            {
                if (line[i] != '|' || !IsUnescapedPipe(line, i))
                {
                    continue;
                }

                var candidateHeading = line.Substring(0, i).TrimEnd();
                var candidateHeader = line.Substring(i).Trim();
                var cells = GetTableCells(candidateHeader);
                // candidateHeading.Length <= contentStart means no heading text precedes the pipe,
                // as in "# | a | b". Such a line is left as it is.
                if (candidateHeading.Length <= contentStart || cells.Count < 2 || !HasNonEmptyCell(cells))
                {
                    return false;
                }

                heading = candidateHeading;
                header = candidateHeader;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Entry point used by RenderMarkdown. It rejects out-of-range indexes, then dispatches on
        /// whether the trimmed line opens with an unescaped "$$" or "\[". Trimming both ends lets
        /// indented delimiters and delimiters with trailing spaces count.
        /// </summary>
        private static bool TryGetDisplayFormula(string[] lines, int start, out string formula, out int end)
        {
            formula = null;
            end = start;
            if (lines == null || start < 0 || start >= lines.Length) return false;

            var opening = lines[start].TrimEnd('\r').Trim();
            if (opening.StartsWith("$$") && !IsEscaped(opening, 0))
            {
                return TryGetDisplayFormula(lines, start, "$$", "$$", out formula, out end);
            }

            return opening.StartsWith(@"\[") && !IsEscaped(opening, 0) &&
                TryGetDisplayFormula(lines, start, @"\[", @"\]", out formula, out end);
        }

        /// <summary>
        /// Accepts two shapes. The first is a single line whose closing delimiter is followed only
        /// by whitespace. The second is a line holding just the opening delimiter, then body lines,
        /// then a line that trims to exactly the closing delimiter. Anything else returns false
        /// with end equal to start, and the line is handled by later branches.
        /// </summary>
        private static bool TryGetDisplayFormula(string[] lines, int start, string openingDelimiter, string closingDelimiter, out string formula, out int end)
        {
            formula = null;
            end = start;
            var opening = lines[start].TrimEnd('\r').Trim();
            if (!opening.StartsWith(openingDelimiter) || IsEscaped(opening, 0)) return false;

            var contentStart = openingDelimiter.Length;
            var remainder = opening.Substring(contentStart);
            // Example: for "$$a+b$$", contentStart is 2, remainder is "a+b$$", and the close is
            // found at 5. Nothing follows position 7, so formula = remainder.Substring(0, 5 - 2) =
            // "a+b".
            var inlineClose = FindMathClose(opening, contentStart, closingDelimiter, false);
            if (inlineClose >= 0 && string.IsNullOrWhiteSpace(opening.Substring(inlineClose + closingDelimiter.Length)))
            {
                formula = remainder.Substring(0, inlineClose - contentStart);
                end = start;
                return true;
            }

            // An opening line with content but no close on that line, such as "$$ a", is not
            // treated as a multi-line formula.
            if (opening.Length != contentStart) return false;
            var lineItems = new List<string>();
            for (var i = start + 1; i < lines.Length; i++)
            {
                var rawLine = lines[i].TrimEnd('\r');
                var line = rawLine.Trim();
                if (line == closingDelimiter && !IsEscaped(line, 0))
                {
                    formula = string.Join("\n", lineItems);
                    end = i;
                    return true;
                }
                // Body lines keep their own indentation; only the '\r' is removed. An unclosed
                // block therefore returns false and consumes nothing.
                lineItems.Add(rawLine);
            }

            return false;
        }

        /// <summary>
        /// Builds a bordered card with two rows. The top row holds a caption and a copy button; the
        /// bottom row holds the formula. The clipboard receives the raw LaTeX, while the card shows
        /// only the plain-text approximation from NormalizeFormulaText, since no real typesetting
        /// happens.
        /// </summary>
        private static FrameworkElement CreateDisplayFormula(string formula, double fontSize)
        {
            var copyButton = new Button
            {
                Content = "复制 LaTeX",
                FontSize = 12,
                Height = 28,
                MinWidth = 92,
                Padding = new Thickness(8, 0, 8, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                Background = GetThemeBrush("SystemControlBackgroundBaseMediumLowBrush", Windows.UI.Color.FromArgb(255, 70, 70, 70)),
                Foreground = GetThemeBrush("SystemControlForegroundBaseHighBrush", Windows.UI.Colors.White),
                BorderThickness = new Thickness(0)
            };
            // Setting clipboard content can throw. The catch switches the caption to a failure
            // label instead of letting the exception reach the UI. Either caption stays until the
            // element is rebuilt.
            copyButton.Click += (sender, args) =>
            {
                try
                {
                    var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
                    package.SetText(formula ?? string.Empty);
                    Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
                    copyButton.Content = "已复制";
                }
                catch
                {
                    copyButton.Content = "复制失败";
                }
            };

            // The text is drawn as centred italic in a math font, one size above the base size.
            var latex = new TextBlock
            {
                Text = NormalizeFormulaText(formula ?? string.Empty),
                FontFamily = new FontFamily("Cambria Math"),
                FontSize = fontSize + 1,
                FontStyle = Windows.UI.Text.FontStyle.Italic,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Foreground = GetThemeBrush("SystemControlForegroundBaseHighBrush", Windows.UI.Colors.Black),
                Padding = new Thickness(8, 6, 8, 6)
            };
            SetTextSelectionEnabled(latex);

            // A star-width column for the label and an auto-width column push the copy button to
            // the right edge.
            var header = new Grid
            {
                Padding = new Thickness(8, 4, 4, 4),
                Background = GetThemeBrush("SystemControlBackgroundBaseMediumLowBrush", Windows.UI.Color.FromArgb(255, 60, 60, 60))
            };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.Children.Add(new TextBlock
            {
                Text = "公式",
                FontSize = 12,
                Foreground = GetThemeBrush("SystemControlForegroundBaseMediumBrush", Windows.UI.Colors.Gray),
                VerticalAlignment = VerticalAlignment.Center
            });
            Grid.SetColumn(copyButton, 1);
            header.Children.Add(copyButton);

            // Vertical scrolling is disabled so the card grows to its content height and the
            // surrounding page handles vertical scrolling.
            var scrollViewer = new ScrollViewer
            {
                Content = latex,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollMode = ScrollMode.Auto,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollMode = ScrollMode.Disabled
            };

            var content = new Grid();
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            content.Children.Add(header);
            Grid.SetRow(scrollViewer, 1);
            content.Children.Add(scrollViewer);

            return new Border
            {
                Margin = new Thickness(0, 6, 0, 6),
                BorderBrush = GetThemeBrush("SystemControlForegroundBaseLowBrush", Windows.UI.Color.FromArgb(255, 160, 160, 160)),
                BorderThickness = new Thickness(1),
                Child = content
            };
        }

        /// <summary>
        /// Returns the index of the first unescaped delimiter at or after start, or -1. An escaped
        /// hit sets i to its last character so the loop increment resumes right after it. Example:
        /// text "a\$b$", delimiter "$", start 0. The hit at 2 is escaped, so i becomes 2 and then
        /// 3, and the next search returns 4. requireNonEmpty rejects a hit exactly at start.
        /// </summary>
        private static int FindMathClose(string text, int start, string delimiter, bool requireNonEmpty)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(delimiter) || start < 0) return -1;

            for (var i = start; i <= text.Length - delimiter.Length; i++)
            {
                // IndexOf jumps straight to the next candidate. A miss ends the search at once
                // instead of scanning the remaining characters.
                var candidate = text.IndexOf(delimiter, i, StringComparison.Ordinal);
                if (candidate < 0) return -1;
                if (!IsEscaped(text, candidate) && (!requireNonEmpty || candidate > start))
                {
                    return candidate;
                }
                i = candidate + delimiter.Length - 1;
            }

            return -1;
        }

        /// <summary>
        /// Distinguishes math tokens from the other ParseInlineFormatting matches. "\(…\)" and
        /// single-dollar "$…$" qualify; anything starting or ending with "$$" does not.
        /// </summary>
        private static bool IsInlineFormulaToken(string token)
        {
            if (string.IsNullOrEmpty(token) || IsEscaped(token, 0)) return false;
            return (token.StartsWith(@"\(") && token.EndsWith(@"\)")) ||
                (token.StartsWith("$") && !token.StartsWith("$$") && token.EndsWith("$") && !token.EndsWith("$$"));
        }

        private static string GetFormulaBody(string token)
        {
            if (string.IsNullOrEmpty(token)) return string.Empty;
            // Strips the two-character delimiters on each side, e.g. "\(x^2\)" becomes "x^2". The
            // "$" case below strips one character on each side.
            if (token.StartsWith(@"\(") && token.EndsWith(@"\)")) return token.Substring(2, token.Length - 4);
            if (token.StartsWith("$") && token.EndsWith("$")) return token.Substring(1, token.Length - 2);
            return token;
        }

        /// <summary>
        /// A plain-text approximation of LaTeX. Brace-free \frac{a}{b} becomes (a)/(b), \sqrt{x}
        /// becomes sqrt(x), \left and \right are dropped, listed command names become Unicode
        /// symbols, other commands only lose their backslash, and all braces are removed. Example:
        /// "\frac{1}{2}\pi r^{2}" becomes "(1)/(2)π r^2".
        /// </summary>
        private static string NormalizeFormulaText(string formula)
        {
            if (string.IsNullOrEmpty(formula)) return string.Empty;
            // [^{}] allows no nested braces and the replacement runs once. With nested fractions,
            // only the innermost one is rewritten; outer ones reach the generic command step and
            // show as "frac".
            var text = Regex.Replace(formula, @"\\frac\s*\{([^{}]*)\}\s*\{([^{}]*)\}", "($1)/($2)");
            text = Regex.Replace(text, @"\\sqrt\s*\{([^{}]*)\}", "sqrt($1)");
            text = Regex.Replace(text, @"\\(?:left|right)\b", string.Empty);
            var commands = new Dictionary<string, string>
            {
                { "alpha", "α" }, { "beta", "β" }, { "gamma", "γ" }, { "delta", "δ" },
                { "epsilon", "ε" }, { "theta", "θ" }, { "lambda", "λ" }, { "mu", "μ" },
                { "pi", "π" }, { "sigma", "σ" }, { "phi", "φ" }, { "omega", "ω" },
                { "times", "×" }, { "cdot", "·" }, { "leq", "≤" }, { "geq", "≥" },
                { "neq", "≠" }, { "rightarrow", "→" }, { "infty", "∞" }
            };
            // Runs after \frac and \sqrt have been replaced, so those names never reach the
            // dictionary. An unknown name such as "\mathbb" becomes "mathbb".
            text = Regex.Replace(text, @"\\([A-Za-z]+)", match =>
                commands.TryGetValue(match.Groups[1].Value, out var symbol) ? symbol : match.Groups[1].Value);
            // Braces go last, so grouping like x^{2} or a_{ij} shows as x^2 and a_ij.
            return text.Replace("{", string.Empty).Replace("}", string.Empty);
        }

        /// <summary>
        /// A character is escaped when an odd number of backslashes directly precede it. Thus "\$"
        /// is escaped and "\\$" is not. Index 0 is never escaped. An index equal to the length is
        /// allowed so a position just past the end can be tested.
        /// </summary>
        private static bool IsEscaped(string text, int index)
        {
            if (string.IsNullOrEmpty(text) || index <= 0 || index > text.Length) return false;
            var slashes = 0;
            for (var i = index - 1; i >= 0 && text[i] == '\\'; i--) slashes++;
            return (slashes & 1) == 1;
        }

        /// <summary>
        /// Splits one compact line without touching inline content. Code spans, images, links, bare
        /// URLs, "$$…$$", "$…$" and "\(…\)" are first swapped for numbered placeholders. Then, in
        /// order: a compact heading is split, at most one of the task, bullet or ordered list
        /// splitters runs, and a flattened table is unfolded. The placeholders are restored last.
        /// The single-dollar alternative refuses a "$" followed by a digit, so amounts like "$5"
        /// stay plain text.
        /// </summary>
        private static string NormalizeCompactLine(string line)
        {
            var protectedValues = new List<string>();
            var protectedLine = Regex.Replace(
                line,
                @"`[^`\r\n]*`|!\[[^\]]*\]\([^\r\n)]*\)|\[[^\]]+\]\([^\r\n)]*\)|https?://[^\s)<>]+|(?<!\\)\$\$(?:[^$\r\n]|\$(?!\$))*\$\$|(?<!\\)(?<!\$)\$(?!\$|\d)(?:\\.|[^$\\\r\n])+\$(?!\$)|(?<!\\)\\\((?:\\.|[^\\\r\n])*?\\\)",
                match =>
                {
                    protectedValues.Add(match.Value);
                    // The placeholder holds no '#', '|', '-', '*', '+' or '.', so none of the
                    // later splitters can cut inside protected text. Its index points into
                    // protectedValues for the restore loop.
                    return "\u0001MD_INLINE_" + (protectedValues.Count - 1) + "\u0002";
                });

            protectedLine = NormalizeCompactHeadingLine(protectedLine);

            // Example: "-[ ]buy milk -[x]done" becomes "- [ ] buy milk\n- [x] done". The first
            // replace fixes the leading marker; the second starts a new line at each later
            // whitespace-preceded marker. A line already written as "- [ ] text" fails the entry
            // test and is left alone.
            if (Regex.IsMatch(protectedLine, @"^[-*+]\s*\[[ xX]\](?=\S)"))
            {
                protectedLine = Regex.Replace(protectedLine, @"^([-*+])\s*\[([ xX])\](?=\S)", "$1 [$2] ");
                protectedLine = Regex.Replace(protectedLine, @"\s+([-*+])\s*\[([ xX])\](?=\S)", "\n$1 [$2] ");
            }
            else if (Regex.IsMatch(protectedLine, @"^[-*+](?=\S)"))
            {
                // The lookahead [^-*+\s] keeps runs such as "---" or "**" from being read as
                // markers. Example: "-apple -banana" becomes "- apple\n- banana".
                protectedLine = Regex.Replace(protectedLine, @"^([-*+])(?=[^-*+\s])", "$1 ");
                protectedLine = Regex.Replace(protectedLine, @"\s+([-*+])(?=[^-*+\s])", "\n$1 ");
            }
            else if (Regex.IsMatch(protectedLine, @"^\d+\.(?=\S)"))
            {
                // Example: "1.one 2.two" becomes "1. one\n2. two". The number must follow
                // whitespace to start a new line.
                protectedLine = Regex.Replace(protectedLine, @"^(\d+)\.(?=\S)", "$1. ");
                protectedLine = Regex.Replace(protectedLine, @"\s+(\d+)\.(?=\S)", "\n$1. ");
            }

            // The table step sees the placeholders, so pipes inside code, math or links cannot
            // become cell breaks here.
            protectedLine = NormalizeCompactTableLine(protectedLine);

            // Placeholders are restored in index order with plain string replacement, returning
            // each protected span exactly as it was matched.
            for (var i = 0; i < protectedValues.Count; i++)
            {
                protectedLine = protectedLine.Replace("\u0001MD_INLINE_" + i + "\u0002", protectedValues[i]);
            }

            return protectedLine;
        }

        /// <summary>
        /// Unfolds a table flattened onto one line. Example: "| A | B | --- | --- | 1 | 2 | 3 | 4
        /// |" gives cells [A, B, ---, ---, 1, 2, 3, 4]. Trying 4 and 3 columns fails the separator
        /// test, while 2 columns succeeds, giving "A | B", "--- | ---", "1 | 2", "3 | 4" on
        /// separate lines. A plain line yields one cell, so the loop never runs and the line is
        /// returned unchanged.
        /// </summary>
        private static string NormalizeCompactTableLine(string line)
        {
            var cells = GetTableCells(line);
            if (cells.Count == 0)
            {
                return line;
            }

            // A line that is already a separator row is left for RenderMarkdown to pair with the
            // header above it.
            if (cells.Count > 1 && IsTableSeparator(cells))
            {
                return line;
            }

            // The widest possible table is tried first. A table needs a header and a separator of
            // equal width, so there can be at most half as many columns as cells.
            for (var columns = cells.Count / 2; columns >= 1; columns--)
            {
                var header = cells.GetRange(0, columns);
                if (!HasNonEmptyCell(header) || IsTableSeparator(header))
                {
                    continue;
                }

                // An empty cell right after the header comes from a "||" row boundary, as in "| A
                // | B || --- | --- |". It is skipped so the separator starts one cell later.
                var separatorStart = columns < cells.Count && string.IsNullOrEmpty(cells[columns]) ? columns + 1 : columns;
                var candidateSeparator = separatorStart + columns <= cells.Count
                    ? cells.GetRange(separatorStart, columns)
                    : new List<string>();
                if (!IsTableSeparator(candidateSeparator))
                {
                    continue;
                }

                var bodyStart = separatorStart + columns;
                var body = bodyStart <= cells.Count ? cells.GetRange(bodyStart, cells.Count - bodyStart) : new List<string>();
                // A body whose cell count is not a multiple of the column count may still be valid
                // if each row is preceded by an empty boundary cell. When GetBoundarySeparatedRows
                // rejects it, the next narrower column count is tried.
                if (body.Count % columns != 0)
                {
                    var boundaryRows = GetBoundarySeparatedRows(body, columns);
                    if (boundaryRows == null)
                    {
                        continue;
                    }

                    body = boundaryRows;
                }

                // Each row is rebuilt as " | "-joined cells without outer pipes. GetTableCells
                // accepts that form, since two cells are enough for a row.
                var rows = new List<string> { string.Join(" | ", header), string.Join(" | ", candidateSeparator) };
                for (var row = 0; row < body.Count; row += columns)
                {
                    rows.Add(string.Join(" | ", body.GetRange(row, columns)));
                }

                return string.Join("\n", rows);
            }

            return line;
        }

        /// <summary>
        /// Accepts body cells in which every row is preceded by an empty boundary cell and returns
        /// them with the markers removed; otherwise returns null. Example with 3 columns: ["", a,
        /// b, c, "", d, e, f] becomes [a, b, c, d, e, f]. A missing marker or a short last row
        /// returns null.
        /// </summary>
        private static List<string> GetBoundarySeparatedRows(IList<string> cells, int columnCount)
        {
            if (cells.Count <= columnCount || !string.IsNullOrEmpty(cells[0]))
            {
                return null;
            }

            var rows = new List<string>();
            for (var rowStart = 0; rowStart < cells.Count; rowStart += columnCount + 1)
            {
                // Each row needs its marker plus columnCount cells, so the row's last index,
                // rowStart + columnCount, must be inside the list.
                if (rowStart + columnCount >= cells.Count || !string.IsNullOrEmpty(cells[rowStart]))
                {
                    return null;
                }

                for (var column = 1; column <= columnCount; column++)
                {
                    rows.Add(cells[rowStart + column]);
                }
            }

            return rows.Count % columnCount == 0 ? rows : null;
        }

        /// <summary>
        /// True when at least one cell has visible text. A header of blank cells is never used to
        /// start a table.
        /// </summary>
        private static bool HasNonEmptyCell(IList<string> cells)
        {
            foreach (var cell in cells)
            {
                if (!string.IsNullOrWhiteSpace(cell))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Handles headings written with no space, e.g. "##1概述###1.1背景", which becomes "## 1概述\n###
        /// 1.1背景". It only applies when the line starts with one to six '#' directly followed by a
        /// CJK ideograph or a digit. Later hash runs of up to six are split off the same way;
        /// longer runs or runs followed by other characters are copied unchanged.
        /// </summary>
        private static string NormalizeCompactHeadingLine(string line)
        {
            var match = Regex.Match(line, @"^(#{1,6})(?=[\p{IsCJKUnifiedIdeographs}\p{IsCJKCompatibilityIdeographs}\d])");
            if (!match.Success)
            {
                return line;
            }

            var normalized = match.Value + " ";
            var index = match.Length;
            while (index < line.Length)
            {
                if (line[index] != '#')
                {
                    normalized += line[index];
                    index++;
                    continue;
                }

                var hashStart = index;
                while (index < line.Length && line[index] == '#')
                {
                    index++;
                }

                var hashRun = line.Substring(hashStart, index - hashStart);
                // A hash run at the very end of the line, or one followed by a space or a Latin
                // letter, stays inline as literal text.
                if (hashRun.Length <= 6 && index < line.Length && IsCompactHeadingContentStart(line[index]))
                {
                    normalized += "\n" + hashRun + " ";
                }
                else
                {
                    normalized += hashRun;
                }
            }

            return normalized;
        }

        private static bool IsCompactHeadingContentStart(char character)
        {
            // This range check (U+4E00 to U+9FFF, plus digits) decides the later splits. It is
            // narrower than the Unicode classes in the regex that decides the first heading.
            return char.IsDigit(character) || (character >= 0x4E00 && character <= 0x9FFF);
        }

        /// <summary>
        /// Recognises a fence after any amount of leading whitespace. The fence is a run of at
        /// least three backticks or tildes. Backtick fences may not contain another backtick after
        /// the run, so a line like "```x```" is not a fence. fence returns the exact run so the
        /// closer can be matched against it, and language returns the trimmed info text, which may
        /// be empty.
        /// </summary>
        private static bool TryGetFenceStart(string line, out string fence, out string language)
        {
            fence = null;
            language = null;
            if (string.IsNullOrEmpty(line)) return false;
            var trimmed = line.TrimStart();
            if (trimmed.Length < 3) return false;
            var character = trimmed[0];
            if (character != '`' && character != '~') return false;
            var length = 1;
            while (length < trimmed.Length && trimmed[length] == character) length++;
            if (length < 3) return false;
            var info = trimmed.Substring(length);
            if (character == '`' && info.IndexOf('`') >= 0) return false;
            fence = trimmed.Substring(0, length);
            language = info.Trim();
            return true;
        }

        /// <summary>
        /// A closing line must use the same character as the opener, be at least as long, and have
        /// only spaces or '\r' after the run. So "````" closes "```", but "~~~" does not, and
        /// neither does "``` js".
        /// </summary>
        private static bool IsFenceClose(string line, string openingFence)
        {
            if (string.IsNullOrEmpty(line) || string.IsNullOrEmpty(openingFence)) return false;
            var trimmed = line.TrimStart();
            var character = openingFence[0];
            var minimumLength = openingFence.Length;
            if (trimmed.Length < minimumLength || trimmed[0] != character) return false;

            var length = 1;
            while (length < trimmed.Length && trimmed[length] == character) length++;
            if (length < minimumLength) return false;

            for (var i = length; i < trimmed.Length; i++)
            {
                if (trimmed[i] != ' ' && trimmed[i] != '\r') return false;
            }

            return true;
        }

        /// <summary>
        /// Returns (start, length) pairs in ascending, non-overlapping order, which
        /// IsInsideCodeSpan relies on. Fenced blocks count only at line starts; each span runs from
        /// the start of the opening line through the newline after the closing fence. An inline run
        /// of N backticks ends at the next run of N backticks. If there is none, the span extends
        /// to the end and scanning stops.
        /// </summary>
        public static IList<KeyValuePair<int, int>> FindCodeSpans(string content)
        {
            var spans = new List<KeyValuePair<int, int>>();
            if (string.IsNullOrEmpty(content)) return spans;

            var index = 0;
            var lineStart = true;
            while (index < content.Length)
            {
                if (lineStart && TryGetMarkdownFence(content, index, out var fenceCharacter, out var fenceLength))
                {
                    var fenceEnd = FindMarkdownFenceEnd(content, index, fenceCharacter, fenceLength);
                    // Without a closing fence, FindMarkdownFenceEnd returns content.Length, so the
                    // span covers the rest of the text.
                    spans.Add(new KeyValuePair<int, int>(index, fenceEnd - index));
                    index = fenceEnd;
                    // fenceEnd normally sits just after a '\n', so the next character begins a
                    // line and can open another fence.
                    lineStart = index == 0 || content[index - 1] == '\n';
                }
                else if (content[index] == '`')
                {
                    var ticks = 1;
                    while (index + ticks < content.Length && content[index + ticks] == '`') ticks++;
                    // The closing run is searched with ordinal comparison, so culture rules cannot
                    // change how backticks are matched.
                    var closing = content.IndexOf(new string('`', ticks), index + ticks, StringComparison.Ordinal);
                    if (closing < 0)
                    {
                        spans.Add(new KeyValuePair<int, int>(index, content.Length - index));
                        break;
                    }
                    var end = closing + ticks;
                    spans.Add(new KeyValuePair<int, int>(index, end - index));
                    index = end;
                    lineStart = index == 0 || content[index - 1] == '\n';
                }
                else
                {
                    // Plain characters advance by one. Only the character after a '\n' is treated
                    // as a line start.
                    lineStart = content[index++] == '\n';
                }
            }

            return spans;
        }

        /// <summary>
        /// Spans are treated as half-open, [Key, Key + Value). Because the list is ascending, the
        /// first span that starts after position proves no later span can contain it, so the loop
        /// returns false early.
        /// </summary>
        public static bool IsInsideCodeSpan(IList<KeyValuePair<int, int>> codeSpans, int position)
        {
            foreach (var span in codeSpans)
            {
                if (position < span.Key) return false;
                if (position < span.Key + span.Value) return true;
            }

            return false;
        }

        /// <summary>
        /// Checks for a fence opening at index. Up to three leading spaces are allowed (the loop
        /// stops at four, and four counts as indentation, so false). Tabs are not counted. The
        /// fence needs a run of at least three backticks or tildes, and for backticks the rest of
        /// the line must contain none.
        /// </summary>
        public static bool TryGetMarkdownFence(string content, int index, out char fenceCharacter, out int fenceLength)
        {
            fenceCharacter = '\0';
            fenceLength = 0;
            var i = index;
            var indent = 0;
            while (i < content.Length && indent < 4 && content[i] == ' ')
            {
                i++;
                indent++;
            }

            if (indent > 3 || i >= content.Length || (content[i] != '`' && content[i] != '~')) return false;

            fenceCharacter = content[i];
            fenceLength = 0;
            while (i + fenceLength < content.Length && content[i + fenceLength] == fenceCharacter) fenceLength++;
            if (fenceLength < 3) return false;

            // 反引号 fence 的信息字符串不能包含反引号。
            if (fenceCharacter == '`')
            {
                for (var end = i + fenceLength; end < content.Length && content[end] != '\n'; end++)
                {
                    if (content[end] == '`') return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Searches from the line after the opening line. Returns the index just past the closing
        /// fence line's '\n', or content.Length if the close is on the last line or missing.
        /// Example: "```\nx\n```\ny" with opening 0 returns 10, so the span is "```\nx\n```\n".
        /// </summary>
        public static int FindMarkdownFenceEnd(string content, int openingIndex, char fenceCharacter, int fenceLength)
        {
            var current = content.IndexOf('\n', openingIndex);
            if (current < 0) return content.Length;
            current++;
            while (current < content.Length)
            {
                var lineStart = current;
                var indent = 0;
                while (lineStart < content.Length && indent < 4 && content[lineStart] == ' ')
                {
                    lineStart++;
                    indent++;
                }

                var closingLength = 0;
                while (lineStart + closingLength < content.Length && content[lineStart + closingLength] == fenceCharacter)
                {
                    closingLength++;
                }
                var next = content.IndexOf('\n', current);
                var lineEnd = next < 0 ? content.Length : next;
                // A closing line allows at most three spaces of indent, needs a run at least as
                // long as the opener, and may have only spaces or '\r' after it. The loop below
                // clears possibleClose on any other character.
                var possibleClose = indent <= 3 && closingLength >= fenceLength;
                for (var j = lineStart + closingLength; possibleClose && j < lineEnd; j++)
                {
                    possibleClose = content[j] == ' ' || content[j] == '\r';
                }

                if (possibleClose)
                {
                    return next < 0 ? content.Length : next + 1;
                }

                if (next < 0) return content.Length;
                current = next + 1;
            }

            return content.Length;
        }

        /// <summary>
        /// Drops the first non-blank '&gt;' and one following space. A nested "&gt; &gt; x" becomes
        /// "&gt; x" and is shown as text, not as a deeper quote.
        /// </summary>
        private static string GetQuoteText(string line)
        {
            var trimmed = line.TrimStart();
            var content = trimmed.Substring(1);
            return content.StartsWith(" ") ? content.Substring(1) : content;
        }

        private static bool IsTaskListItem(string line)
        {
            // Needs whitespace after "]", so a bare "- [x]" is not a task item. The trailing text
            // itself may be empty.
            return Regex.IsMatch(line, @"^[-*+]\s+\[[ xX]\]\s+");
        }

        private static bool IsOrderedListItem(string line)
        {
            // Needs at least one character after the number's whitespace, so "3. " alone is not a
            // list item.
            return Regex.IsMatch(line, @"^\d+\.\s+.+$");
        }

        private static bool IsTableRow(string line)
        {
            // Two cells are enough, so "a | b" counts as a row even without outer pipes.
            return GetTableCells(line).Count > 1;
        }

        private static bool IsTableSeparator(string line)
        {
            return IsTableSeparator(GetTableCells(line));
        }

        private static bool IsTableSeparator(IList<string> cells)
        {
            // An empty list is never a separator. This rejects the empty candidate
            // NormalizeCompactTableLine builds when too few cells remain.
            if (cells.Count == 0) return false;
            foreach (var cell in cells)
            {
                if (!IsTableSeparatorCell(cell)) return false;
            }

            return true;
        }

        private static bool IsTableSeparatorCell(string cell)
        {
            // Needs three or more hyphens, optionally with a colon at either end, after trimming.
            // "--" and ":-:" do not qualify.
            return Regex.IsMatch(cell.Trim(), @"^:?-{3,}:?$");
        }

        /// <summary>
        /// Splits the trimmed line on unescaped pipes, skipping over protected spans. Empty edge
        /// cells created by outer pipes are dropped. Example: "| a | `x|y` | b \| c |" gives [a,
        /// `x|y`, b | c]. A line with no pipe gives one cell containing the whole trimmed line.
        /// </summary>
        private static List<string> GetTableCells(string line)
        {
            var text = line.Trim();
            var cells = new List<string>();
            var start = 0;
            for (var i = 0; i < text.Length; i++)
            {
                var protectedSpanEnd = GetProtectedTableSpanEnd(text, i);
                if (protectedSpanEnd > i)
                {
                    // 行内代码、数学和链接里的管道符属于内容，不能拆成单元格。
                    i = protectedSpanEnd - 1;
                    continue;
                }

                if (text[i] != '|') continue;

                var slashes = 0;
                for (var j = i - 1; j >= 0 && text[j] == '\\'; j--) slashes++;
                // An even number of preceding backslashes means the backslashes escape each other,
                // not the pipe.
                if (!IsUnescapedPipe(slashes)) continue;

                cells.Add(UnescapeTableCell(text.Substring(start, i - start).Trim()));
                start = i + 1;
            }

            // The text after the last pipe is always added as a cell. The outer-pipe checks below
            // remove it, or the leading empty cell, when they are edges.
            cells.Add(UnescapeTableCell(text.Substring(start).Trim()));
            if (text.StartsWith("|") && cells.Count > 0) cells.RemoveAt(0);
            if (text.EndsWith("|") && cells.Count > 0 && IsUnescapedPipe(text, text.Length - 1))
            {
                cells.RemoveAt(cells.Count - 1);
            }
            return cells;
        }

        /// <summary>
        /// Turns each "\|" into "|" while leaving other backslashes. Cells are already split, so
        /// this only changes how the content reads. It also applies inside any code or math span in
        /// the cell.
        /// </summary>
        private static string UnescapeTableCell(string cell)
        {
            var builder = new System.Text.StringBuilder();
            for (var i = 0; i < cell.Length; i++)
            {
                if (cell[i] != '|')
                {
                    builder.Append(cell[i]);
                    continue;
                }

                var slashes = 0;
                for (var j = i - 1; j >= 0 && cell[j] == '\\'; j--) slashes++;
                // An odd count means the backslash just appended escapes this pipe, so it is
                // removed before the pipe is added.
                if ((slashes & 1) == 1) builder.Remove(builder.Length - 1, 1);
                builder.Append('|');
            }
            return builder.ToString();
        }

        private static bool IsUnescapedPipe(int slashCount)
        {
            return (slashCount & 1) == 0;
        }

        private static bool IsUnescapedPipe(string line, int index)
        {
            var slashes = 0;
            for (var j = index - 1; j >= 0 && line[j] == '\\'; j--) slashes++;
            return IsUnescapedPipe(slashes);
        }

        /// <summary>
        /// Returns the exclusive end of a protected span starting at start, or start itself when
        /// none starts there. Code and math without a closing delimiter protect the rest of the
        /// line, so that text stays in one cell. The span kinds are code spans, "$" and "$$" math,
        /// "\(" math, links and images, and bare URLs.
        /// </summary>
        private static int GetProtectedTableSpanEnd(string line, int start)
        {
            if (line[start] == '`')
            {
                var close = line.IndexOf('`', start + 1);
                return close >= 0 ? close + 1 : line.Length;
            }

            if (line[start] == '$' && !IsEscaped(line, start))
            {
                var isDisplayMath = start + 1 < line.Length && line[start + 1] == '$';
                // A single "$" followed by a digit is an amount, as in the inline pattern, not math.
                if (!isDisplayMath && start + 1 < line.Length && char.IsDigit(line[start + 1])) return start;
                // The close is searched from just after the opening delimiter, so "$$" needs a
                // "$$" and "$" needs a single unescaped "$".
                var closingIndex = FindMathClose(line, start + (isDisplayMath ? 2 : 1), isDisplayMath ? "$$" : "$", false);
                return closingIndex >= 0 ? closingIndex + (isDisplayMath ? 2 : 1) : line.Length;
            }

            if (line[start] == '\\' && start + 1 < line.Length && line[start + 1] == '(')
            {
                // Unlike dollar math, the close is found with a plain IndexOf; an escaping
                // backslash is not checked.
                var closingIndex = line.IndexOf(@"\)", start + 2, StringComparison.Ordinal);
                return closingIndex >= 0 ? closingIndex + 2 : line.Length;
            }

            // "[label](url)" 和 "![alt](url)" 都受保护。URL 可含括号，需按
            // 匹配括号计数而不是第一个 ")"。
            var bracketStart = line[start] == '!' ? start + 1 : start;
            if (bracketStart < line.Length && line[bracketStart] == '[')
            {
                var labelEnd = line.IndexOf(']', bracketStart + 1);
                if (labelEnd >= 0 && labelEnd + 1 < line.Length && line[labelEnd + 1] == '(')
                {
                    // Parentheses are counted from 1 after "](", so "[a](f(x))" closes at the
                    // final ")". If the parentheses never balance, nothing is protected and the
                    // "[" is read as ordinary text.
                    var depth = 1;
                    var close = labelEnd + 2;
                    while (close < line.Length && depth > 0)
                    {
                        if (line[close] == '(') depth++;
                        else if (line[close] == ')') depth--;
                        close++;
                    }
                    if (depth == 0) return close;
                }
            }

            if (line.Substring(start).StartsWith("http://") || line.Substring(start).StartsWith("https://"))
            {
                var end = start;
                // A bare URL runs until whitespace or an angle bracket, so a pipe directly after a
                // URL with no space stays inside it.
                while (end < line.Length && !char.IsWhiteSpace(line[end]) && line[end] != '<' && line[end] != '>')
                {
                    end++;
                }
                return end;
            }

            return start;
        }

        private static bool IsHorizontalRule(string line)
        {
            // Allows up to three leading whitespace characters, then three or more of the same
            // marker with optional spaces between, as in "* * *" or "___".
            return Regex.IsMatch(line, @"^\s{0,3}((\*\s*){3,}|(-\s*){3,}|(_\s*){3,})$");
        }

        /// <summary>
        /// Builds a bordered grid with columnCount columns. The first row is bold with a header
        /// background. Cells missing from a short row stay empty. Columns start at a fixed 150 and
        /// are later set by SizeChanged to equal shares of the grid width.
        /// </summary>
        private static FrameworkElement CreateTable(IList<IList<string>> rows, int columnCount, double fontSize)
        {
            var grid = new Grid()
            {
                BorderBrush = GetThemeBrush("SystemControlForegroundBaseLowBrush", Windows.UI.Color.FromArgb(255, 128, 128, 128)),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 6, 0, 6)
            };

            for (var column = 0; column < columnCount; column++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            }

            grid.SizeChanged += (sender, args) =>
            {
                if (columnCount <= 0 || args.NewSize.Width <= 0)
                {
                    return;
                }

                // Two pixels are subtracted for the grid's one-pixel border on each side, with a
                // floor of 100. Example: width 602 with 3 columns gives 200 each; width 250 gives
                // 82.7, raised to 100.
                var columnWidth = Math.Max(100, (args.NewSize.Width - 2) / columnCount);
                for (var i = 0; i < grid.ColumnDefinitions.Count; i++)
                {
                    var definition = grid.ColumnDefinitions[i];
                    // Widths within half a pixel are left alone, so repeated SizeChanged events do
                    // not reassign identical widths.
                    if (Math.Abs(definition.Width.Value - columnWidth) > 0.5)
                    {
                        definition.Width = new GridLength(columnWidth);
                    }
                }
            };

            for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                for (var column = 0; column < columnCount; column++)
                {
                    var textBlock = new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = fontSize,
                        Foreground = GetThemeBrush("SystemControlForegroundBaseHighBrush", Windows.UI.Colors.Black),
                        FontWeight = rowIndex == 0 ? Windows.UI.Text.FontWeights.Bold : Windows.UI.Text.FontWeights.Normal
                    };
                    SetTextSelectionEnabled(textBlock);

                    var cellBorder = new Border
                    {
                        Padding = new Thickness(8, 5, 8, 5),
                        Background = rowIndex == 0
                            ? GetThemeBrush("SystemControlBackgroundBaseMediumLowBrush", Windows.UI.Color.FromArgb(255, 230, 230, 230))
                            : GetThemeBrush("SystemControlBackgroundBaseLowBrush", Windows.UI.Colors.White),
                        BorderBrush = GetThemeBrush("SystemControlForegroundBaseLowBrush", Windows.UI.Color.FromArgb(255, 128, 128, 128)),
                        BorderThickness = new Thickness(0, 0, column == columnCount - 1 ? 0 : 1, rowIndex == rows.Count - 1 ? 0 : 1)
                    };

                    if (column < rows[rowIndex].Count)
                    {
                        // Cell text gets the same inline formatting as paragraphs, so code, math
                        // and emphasis work inside tables.
                        ParseInlineFormatting(textBlock, rows[rowIndex][column]);
                    }
                    Grid.SetRow(cellBorder, rowIndex);
                    Grid.SetColumn(cellBorder, column);
                    cellBorder.Child = textBlock;
                    grid.Children.Add(cellBorder);
                }
            }

            // The grid sits in a ScrollViewer that scrolls horizontally only, so wide tables
            // scroll sideways while the page handles vertical scrolling.
            return new ScrollViewer
            {
                Content = grid,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollMode = ScrollMode.Auto,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollMode = ScrollMode.Disabled
            };
        }

        private static FrameworkElement CreateHorizontalRule()
        {
            return new Border
            {
                Height = 1,
                Background = GetThemeBrush("SystemControlForegroundBaseLowBrush", Windows.UI.Color.FromArgb(255, 128, 128, 128)),
                Margin = new Thickness(0, 8, 0, 8)
            };
        }

        /// <summary>
        /// Builds a dark code card with fixed colours that do not follow the theme. A header row
        /// holds the language label (or a default label when none is given), an expand/collapse
        /// toggle and a copy button. The body below is highlighted by ParseCodeFormatting.
        /// </summary>
        private static FrameworkElement CreateCodeBlock(string code, string language, double fontSize)
        {
            var codeText = new TextBlock
            {
                FontFamily = new FontFamily("Consolas"),
                FontSize = fontSize - 1,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 220, 220, 220)),
                TextWrapping = TextWrapping.NoWrap
            };
            // Selection is enabled before the Runs are added. The copy button below copies the raw
            // code string, not the highlighted Runs.
            SetTextSelectionEnabled(codeText);
            ParseCodeFormatting(codeText, code, language);

            var copyButton = new Button
            {
                Content = "复制",
                FontSize = 12,
                MinWidth = 52,
                Height = 28,
                Padding = new Thickness(8, 0, 8, 0),
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 62, 62, 66)),
                Foreground = new SolidColorBrush(Windows.UI.Colors.White),
                BorderThickness = new Thickness(0)
            };
            copyButton.Click += (sender, args) =>
            {
                var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
                package.SetText(code);
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
                copyButton.Content = "已复制";
            };

            // Counts '\n' plus one. The code was joined with '\n', so three source lines give 3.
            var lineCount = 1;
            foreach (var character in code)
            {
                if (character == '\n') lineCount++;
            }
            // Code with more than 6 lines or more than 350 characters counts as long. Example: an
            // 8-line snippet starts collapsed at height 120 and shows the toggle; a 4-line,
            // 100-character snippet gets the 360 limit and no toggle.
            var isLongCode = lineCount > 6 || code.Length > 350;

            var toggleButton = new Button
            {
                Content = "展开",
                FontSize = 12,
                MinWidth = 52,
                Height = 28,
                Margin = new Thickness(0, 0, 6, 0),
                Padding = new Thickness(8, 0, 8, 0),
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 62, 62, 66)),
                Foreground = new SolidColorBrush(Windows.UI.Colors.White),
                BorderThickness = new Thickness(0),
                Visibility = isLongCode ? Visibility.Visible : Visibility.Collapsed
            };

            var content = new ScrollViewer
            {
                Content = codeText,
                Padding = new Thickness(10, 8, 10, 10),
                MaxHeight = isLongCode ? 120 : 360,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollMode = ScrollMode.Auto,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                VerticalScrollMode = ScrollMode.Auto
            };

            // Short code starts expanded with its toggle hidden, so only long code ever switches
            // between 120 and 360. Content taller than the limit scrolls vertically inside the
            // card.
            var codeExpanded = !isLongCode;
            toggleButton.Click += (sender, args) =>
            {
                codeExpanded = !codeExpanded;
                content.MaxHeight = codeExpanded ? 360 : 120;
                toggleButton.Content = codeExpanded ? "收起" : "展开";
            };

            var codeHeader = new Grid
            {
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 45, 45, 48)),
                Padding = new Thickness(8, 4, 4, 4)
            };
            codeHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            codeHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            codeHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            codeHeader.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(language) ? "代码" : language,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 190, 190, 190)),
                VerticalAlignment = VerticalAlignment.Center
            });
            Grid.SetColumn(toggleButton, 1);
            codeHeader.Children.Add(toggleButton);
            Grid.SetColumn(copyButton, 2);
            codeHeader.Children.Add(copyButton);

            var block = new Grid();
            block.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            block.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            block.Children.Add(codeHeader);
            Grid.SetRow(content, 1);
            block.Children.Add(content);

            return new Border
            {
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 30, 30, 30)),
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 62, 62, 66)),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 6, 0, 6),
                Child = block
            };
        }

        private static void ParseCodeFormatting(TextBlock textBlock, string code, string language)
        {
            var normalized = language.ToLowerInvariant();
            var pattern = normalized == "html" || normalized == "xml"
                ? @"<!--[\s\S]*?-->|</?[\w-]+(?:\s+[^>]*?)?/?>|\""(?:\\.|[^\""\\])*\""|'(?:\\.|[^'\\])*'"
                : @"//.*$|#.*$|/\*[\s\S]*?\*/|\""(?:\\.|[^\""\\])*\""|'(?:\\.|[^'\\])*'|\b(?:abstract|async|await|bool|break|case|catch|class|const|def|else|enum|false|finally|for|foreach|function|if|import|in|int|interface|let|namespace|new|null|private|public|return|static|string|true|try|using|var|void|while)\b|\b\d+(?:\.\d+)?\b";

            var index = 0;
            // Matches come in order without overlap, so index moves forward only and every
            // character lands in exactly one Run.
            foreach (Match match in Regex.Matches(code, pattern, RegexOptions.Multiline))
            {
                if (match.Index > index)
                {
                    textBlock.Inlines.Add(new Run { Text = code.Substring(index, match.Index - index) });
                }

                var value = match.Value;
                Windows.UI.Color color;
                // Comment prefixes are tested first, so a "#" match is coloured as a comment even
                // in languages where "#" starts a directive.
                if (value.StartsWith("//") || value.StartsWith("#") || value.StartsWith("/*") || value.StartsWith("<!--"))
                {
                    color = Windows.UI.Color.FromArgb(255, 106, 153, 85);
                }
                else if (value.StartsWith("\"") || value.StartsWith("'"))
                {
                    color = Windows.UI.Color.FromArgb(255, 206, 145, 120);
                }
                else if (char.IsDigit(value[0]))
                {
                    color = Windows.UI.Color.FromArgb(255, 181, 206, 168);
                }
                else if (value.StartsWith("<"))
                {
                    // Tags and keywords receive the same colour. Tags have their own branch
                    // because only the html/xml pattern produces them.
                    color = Windows.UI.Color.FromArgb(255, 86, 156, 214);
                }
                else
                {
                    color = Windows.UI.Color.FromArgb(255, 86, 156, 214);
                }

                textBlock.Inlines.Add(new Run { Text = value, Foreground = new SolidColorBrush(color) });
                index = match.Index + match.Length;
            }

            if (index < code.Length)
            {
                textBlock.Inlines.Add(new Run { Text = code.Substring(index) });
            }
        }

        /// <summary>
        /// The whole quote becomes one TextBlock with a three-pixel bar on its left edge. Inline
        /// formatting runs over the joined text, so a match can span quoted lines only where its
        /// pattern allows '\n'.
        /// </summary>
        private static FrameworkElement CreateBlockQuote(string text, double fontSize)
        {
            var textBlock = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = fontSize,
                Foreground = GetThemeBrush("SystemControlForegroundBaseHighBrush", Windows.UI.Colors.Black)
            };
            SetTextSelectionEnabled(textBlock);
            ParseInlineFormatting(textBlock, text);

            return new Border
            {
                BorderBrush = GetThemeBrush("SystemControlForegroundBaseMediumBrush", Windows.UI.Color.FromArgb(255, 128, 128, 128)),
                BorderThickness = new Thickness(3, 0, 0, 0),
                Padding = new Thickness(10, 3, 0, 3),
                Margin = new Thickness(0, 4, 0, 4),
                Child = textBlock
            };
        }

        private static FrameworkElement CreateHeader(string text, int level, double fontSize)
        {
            // Example with base 14: levels 1 to 6 get 24, 20, 17, 15, 14 and 13. The default arm
            // keeps the switch exhaustive for levels outside 1 to 6.
            var headerSize = level switch
            {
                1 => fontSize + 10,
                2 => fontSize + 6,
                3 => fontSize + 3,
                4 => fontSize + 1,
                5 => fontSize,
                6 => fontSize - 1,
                _ => fontSize
            };

            var textBlock = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = headerSize,
                FontWeight = Windows.UI.Text.FontWeights.Bold,
                Foreground = GetThemeBrush("SystemControlForegroundBaseHighBrush", Windows.UI.Colors.Black),
                Margin = new Thickness(0, 8, 0, 4)
            };
            SetTextSelectionEnabled(textBlock);
            ParseInlineFormatting(textBlock, text);

            return textBlock;
        }

        /// <summary>
        /// Two columns, an auto-width bullet and a star-width body, keep wrapped lines aligned
        /// under the text rather than under the bullet.
        /// </summary>
        private static FrameworkElement CreateBulletItem(string text, double fontSize)
        {
            var grid = new Grid { Margin = new Thickness(12, 2, 0, 2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var bullet = new TextBlock
            {
                Text = "• ",
                FontSize = fontSize,
                Foreground = GetThemeBrush("SystemControlForegroundBaseHighBrush", Windows.UI.Colors.Black),
                VerticalAlignment = VerticalAlignment.Top
            };
            SetTextSelectionEnabled(bullet);

            var content = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = fontSize,
                Foreground = GetThemeBrush("SystemControlForegroundBaseHighBrush", Windows.UI.Colors.Black),
                VerticalAlignment = VerticalAlignment.Top
            };
            SetTextSelectionEnabled(content);
            ParseInlineFormatting(content, text);

            Grid.SetColumn(content, 1);
            grid.Children.Add(bullet);
            grid.Children.Add(content);

            return grid;
        }

        /// <summary>
        /// Same layout as bullet items. The marker column auto-sizes, so "10." and "9." items in
        /// one list can indent their text differently.
        /// </summary>
        private static FrameworkElement CreateOrderedItem(string text, string marker, double fontSize)
        {
            var grid = new Grid { Margin = new Thickness(12, 2, 0, 2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var markerBlock = new TextBlock
            {
                Text = marker + " ",
                FontSize = fontSize,
                Foreground = GetThemeBrush("SystemControlForegroundBaseHighBrush", Windows.UI.Colors.Black),
                VerticalAlignment = VerticalAlignment.Top
            };
            SetTextSelectionEnabled(markerBlock);

            var content = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = fontSize,
                Foreground = GetThemeBrush("SystemControlForegroundBaseHighBrush", Windows.UI.Colors.Black),
                VerticalAlignment = VerticalAlignment.Top
            };
            SetTextSelectionEnabled(content);
            ParseInlineFormatting(content, text);

            Grid.SetColumn(content, 1);
            grid.Children.Add(markerBlock);
            grid.Children.Add(content);

            return grid;
        }

        private static FrameworkElement CreateTaskListItem(string line, double fontSize)
        {
            // The whitespace after "]" was already checked by IsTaskListItem, so this match
            // succeeds. Group 1 is the box character and group 2 is the text, which may be empty.
            var match = Regex.Match(line, @"^[-*+]\s+\[([ xX])\]\s+(.*)$");
            var grid = new Grid { Margin = new Thickness(8, 2, 0, 2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Checked for "x" or "X" and unchecked for a space. The box ignores hit testing, so it
            // only displays state and cannot be toggled.
            var checkBox = new CheckBox
            {
                IsChecked = !string.IsNullOrWhiteSpace(match.Groups[1].Value),
                IsHitTestVisible = false,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -2, 4, 0)
            };
            Services.Windows11VisualStyleService.StyleCheckBox(checkBox);

            var textBlock = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = fontSize,
                Foreground = GetThemeBrush("SystemControlForegroundBaseHighBrush", Windows.UI.Colors.Black),
                VerticalAlignment = VerticalAlignment.Top
            };
            SetTextSelectionEnabled(textBlock);
            ParseInlineFormatting(textBlock, match.Groups[2].Value);

            Grid.SetColumn(textBlock, 1);
            grid.Children.Add(checkBox);
            grid.Children.Add(textBlock);
            return grid;
        }

        /// <summary>
        /// The fallback for any line no other branch took. The line is kept with its leading spaces
        /// and rendered through inline formatting.
        /// </summary>
        private static FrameworkElement CreateParagraph(string text, double fontSize)
        {
            var textBlock = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = fontSize,
                Foreground = GetThemeBrush("SystemControlForegroundBaseHighBrush", Windows.UI.Colors.Black),
                Margin = new Thickness(0, 2, 0, 2)
            };
            SetTextSelectionEnabled(textBlock);
            ParseInlineFormatting(textBlock, text);
            return textBlock;
        }

        /// <summary>
        /// Splits text into Runs with one regex. Protected spans (code, images, links, URLs, "$"
        /// and "\(" math) are listed first, then emphasis with longer markers before shorter ones,
        /// so "***x***" is bold italic rather than bold. Matches never nest: text inside "**…**" is
        /// shown as written, including any backticks. Unmatched text between matches becomes plain
        /// Runs.
        /// </summary>
        private static void ParseInlineFormatting(TextBlock tb, string text)
        {
            var lastIndex = 0;
            var protectedInlinePattern = @"`[^`\r\n]*`|!\[[^\]]*\]\([^\r\n)]*\)|\[[^\]]+\]\([^\r\n)]*\)|https?://[^\s)<>]+|(?<!\\)(?<!\$)\$(?!\$|\d)(?:\\.|[^$\\\r\n])+\$(?!\$)|(?<!\\)\\\((?:\\.|[^\\\r\n])*?\\\)";
            var matches = Regex.Matches(text, protectedInlinePattern + @"|\*\*\*[^*\r\n]+\*\*\*|___[^_\r\n]+___|~~[^~\r\n]+~~|\*\*[^*\r\n]+\*\*|__[^_\r\n]+__|\*[^*\r\n]+\*|_[^_\r\n]+_");

            foreach (Match match in matches)
            {
                if (match.Index > lastIndex)
                {
                    tb.Inlines.Add(new Run
                    {
                        Text = text.Substring(lastIndex, match.Index - lastIndex)
                    });
                }

                var matchText = match.Value;
                var run = new Run();

                // The formula test comes first because "$…$" and "\(…\)" tokens share no prefix
                // with the other branches. The final else handles single "*" and "_" italics.
                if (IsInlineFormulaToken(matchText))
                {
                    run.Text = NormalizeFormulaText(GetFormulaBody(matchText));
                    run.FontFamily = new FontFamily("Cambria Math");
                    run.FontStyle = Windows.UI.Text.FontStyle.Italic;
                    run.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 50, 90, 155));
                }
                else if (matchText.StartsWith("`"))
                {
                    // The backticks are stripped. The colour is chosen between two fixed values
                    // based on AppThemeService.IsDarkThemeActive().
                    run.Text = matchText.Substring(1, matchText.Length - 2);
                    run.FontFamily = new FontFamily("Consolas");
                    run.FontWeight = Windows.UI.Text.FontWeights.SemiBold;
                    run.Foreground = AppThemeService.IsDarkThemeActive()
                        ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 170, 170))
                        : new SolidColorBrush(Windows.UI.Color.FromArgb(255, 139, 0, 0));
                }
                else if (matchText.StartsWith("[") || matchText.StartsWith("![") || matchText.StartsWith("http"))
                {
                    // Links, images and bare URLs are shown exactly as written, brackets and
                    // address included, as plain text with no hyperlink.
                    run.Text = matchText;
                }
                else if (matchText.StartsWith("~~"))
                {
                    run.Text = matchText.Substring(2, matchText.Length - 4);
                    // The markers are removed in every case, but the strike line is added only
                    // when the ServerConfig flag is off and the TextDecorations property exists on
                    // the running system. Otherwise the text looks like plain text.
                    if (!ServerConfig.Get14393CompatibilityModeEnabled() &&
                        Windows.Foundation.Metadata.ApiInformation.IsPropertyPresent(
                            "Windows.UI.Xaml.Documents.TextElement",
                            "TextDecorations"))
                    {
                        ApplyStrikethrough(run);
                    }
                }
                else if (matchText.StartsWith("***") || matchText.StartsWith("___"))
                {
                    // Removes three marker characters from each end, e.g. "***hi***" gives "hi".
                    run.Text = matchText.Substring(3, matchText.Length - 6);
                    run.FontWeight = Windows.UI.Text.FontWeights.Bold;
                    run.FontStyle = Windows.UI.Text.FontStyle.Italic;
                }
                else if (matchText.StartsWith("**") || matchText.StartsWith("__"))
                {
                    run.Text = matchText.Substring(2, matchText.Length - 4);
                    run.FontWeight = Windows.UI.Text.FontWeights.Bold;
                }
                else
                {
                    run.Text = matchText.Substring(1, matchText.Length - 2);
                    run.FontStyle = Windows.UI.Text.FontStyle.Italic;
                }

                tb.Inlines.Add(run);
                lastIndex = match.Index + match.Length;
            }

            if (lastIndex < text.Length)
            {
                tb.Inlines.Add(new Run { Text = text.Substring(lastIndex) });
            }
        }

        /// <summary>
        /// Reached only after the API presence check in ParseInlineFormatting.
        /// </summary>
        private static void ApplyStrikethrough(Run run)
        {
            run.TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough;
        }

        /// <summary>
        /// Looks up the key in the application resources. A missing key, or a resource that is not
        /// a Brush, falls back to a new SolidColorBrush of fallbackColor, built on each call.
        /// </summary>
        private static Brush GetThemeBrush(string resourceKey, Windows.UI.Color fallbackColor)
        {
            return Application.Current.Resources.TryGetValue(resourceKey, out var resource) && resource is Brush brush
                ? brush
                : new SolidColorBrush(fallbackColor);
        }

        /// <summary>
        /// Selection is turned on only when the ServerConfig flag is off and the
        /// IsTextSelectionEnabled property exists on the running system. Otherwise the TextBlock
        /// keeps its default.
        /// </summary>
        private static void SetTextSelectionEnabled(TextBlock textBlock)
        {
            if (!ServerConfig.Get14393CompatibilityModeEnabled() &&
                Windows.Foundation.Metadata.ApiInformation.IsPropertyPresent(
                    "Windows.UI.Xaml.Controls.TextBlock",
                    "IsTextSelectionEnabled"))
            {
                textBlock.IsTextSelectionEnabled = true;
            }
        }
    }
}
