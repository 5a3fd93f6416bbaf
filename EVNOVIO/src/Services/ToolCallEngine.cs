/*
 * Runs a multi-turn function-calling conversation against an OpenAI-style chat endpoint. RunAsync
 * posts the message list with a tool schema. ReadStreamRoundAsync and ParseChunk turn each
 * streamed or whole-JSON reply into text, reasoning and tool calls. ExecuteToolCoreAsync then runs
 * each requested tool against the working folder, the results are appended, and the loop repeats.
 * The loop ends when a reply has no tool calls, when an error occurs, after a run of identical
 * rounds, on the mobile stop marker, or after MaxTurns rounds. Approvals are remembered per
 * permission key, while a refusal is stored and returned for later gated calls on the same
 * instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.Storage;

namespace EVNOVIO.Services
{
    /// <summary>
    /// 工具调用引擎：把内置工具定义附在自定义 API 请求里，解析模型的工具调用请求，
    /// 执行对应操作后把结果返回模型，循环直到模型给出最终文字回答。
    /// </summary>
    internal sealed class ToolCallEngine
    {
        // 上限较高以支持多文件操作（读/改多个文件常需几十步）；连续相同调用会被下面的重复检测拦截。
        private const int MaxTurns = 200;
        // 连续相同工具调用达到该次数则终止循环，防止模型陷入重复循环空耗。
        private const int MaxRepeatedIdenticalTurns = 10;
        // 单次请求上下文预估上限（token 近似）；超过则先收拢历史工具轮次再发。
        private const int MaxRequestEstimateTokens = 250000;
        // 超过该阈值后，把更早的工具调用/结果折叠为一条摘要，避免请求体无限膨胀。
        private const int KeepRecentToolExchanges = 10;
        // 单个工具结果最大保留字符数（硬顶安全网）。
        private const int MaxToolResultChars = 20000;

        /// <summary>
        /// Used for every round's POST through DiagnosticTransport. The engine receives it from the
        /// caller and never disposes it; only each per-round response is disposed.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Null until a permission prompt or directory choice is refused. Once set, every later
        /// sensitive tool and every set_working_directory call on this instance returns this same
        /// string without prompting again.
        /// </summary>
        private string _permissionBlockedResult;
        /// <summary>
        /// Called with the tool name, a short description from BuildPermissionDescription and the
        /// full text from BuildPermissionFullDetail. The returned decision is checked with
        /// ToolPermissionResult.IsAllowed. When it is null, sensitive tools are refused as Ignored
        /// instead of prompting.
        /// </summary>
        private readonly Func<string, string, string, System.Threading.Tasks.Task<ToolPermissionDecision>> _permissionCallback;
        /// <summary>
        /// Invoked by set_working_directory. An empty result, or one starting with "permission:",
        /// is treated as a refusal and converted through ToolPermissionResult.FromDirectoryChoice;
        /// any other string is reported back as the chosen path.
        /// </summary>
        private readonly Func<Task<string>> _workingDirectoryCallback;
        /// <summary>
        /// Receives progress events as (phase, tool name, argument summary, raw argument JSON,
        /// result). The phase is "calling" before a tool runs and "result" or "error" after it.
        /// </summary>
        private readonly Action<string, string, string, string, string> _progressCallback;
        /// <summary>
        /// Selects both the schema sent to the model (official list, or official list plus
        /// set_working_directory) and the execution branch in ExecuteToolCoreAsync. In official
        /// mode, set_working_directory is refused and the local-only tools are never dispatched.
        /// </summary>
        private readonly bool _officialMode;
        /// <summary>
        /// Thin wrapper over DiagnosticLog so that every engine event is written under the
        /// "tool_engine" category, with an optional count and status code.
        /// </summary>
        internal static void LogToolEvent(string kind, long count = 1, long status = 0)
        {
            DiagnosticLog.Write("tool_engine", kind, count, status);
        }

        // 当前对话内已授权的危险权限集合（key 为工具名+关键路径）。
        // 用户授权一次后，后续同种操作不再重复弹窗；新开对话会重置。
        private readonly HashSet<string> _grantedPermissions = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only stores its arguments. Callbacks may be null: each use site either uses a
        /// null-conditional call or has an explicit fallback result.
        /// </summary>
        public ToolCallEngine(
            HttpClient httpClient,
            Func<string, string, string, System.Threading.Tasks.Task<ToolPermissionDecision>> permissionCallback,
            Func<Task<string>> workingDirectoryCallback,
            Action<string, string, string, string, string> progressCallback,
            bool officialMode = false)
        {
            _httpClient = httpClient;
            _permissionCallback = permissionCallback;
            _workingDirectoryCallback = workingDirectoryCallback;
            _progressCallback = progressCallback;
            _officialMode = officialMode;
        }

        /// <summary>
        /// 一次请求的最终结果。
        /// Success：请求是否成功完成（拿到最终文本回答或成功结束）。
        /// Error：失败原因描述（仅 Success=false 时有意义）。
        /// </summary>
        public sealed class ConversationResult
        {
            /// <summary>
            /// Also true when the model finishes without requesting tools, and when the user is
            /// stopped by the mobile-unsupported prompt. The final text itself is delivered through
            /// deltaCallback, not through this object.
            /// </summary>
            public bool Success { get; set; }
            /// <summary>
            /// The text from the API error message, the stream error, or the loop guards in
            /// RunAsync.
            /// </summary>
            public string Error { get; set; }
        }

        /// <summary>构建内置工具的 function-calling 定义（本地电脑访问用）。</summary>
        private static List<JObject> BuildToolDefinitions()
        {
            // Each entry goes through Tool(), so the names in each required list become the JSON
            // Schema "required" array the model sees. Dictionary-based entries declare every
            // parameter as a string; run_command uses explicit typed properties for its integer
            // and boolean fields.
            return new List<JObject>
            {
                Tool("list_files", "列出目录中的文件和子目录。留空 path = 列出当前工作目录（推荐）。路径由 App 在用户授权的工作目录内管理。",
                    new Dictionary<string, string> { ["path"] = "目录路径，留空表示工作目录；也可传工作目录下的相对子目录路径" },
                    new List<string>()),

                Tool("read_file", "读取工作目录中某个文本文件的内容。路径由 App 在用户授权的工作目录内管理，你只需给出文件名。自动支持常见文档格式（docx/xlsx/pptx/pdf 会提取文本）。",
                    new Dictionary<string, string> { ["name"] = "文件名（含后缀，如 notes.txt、报告.docx），不要包含目录或盘符" },
                    new List<string> { "name" }),

                Tool("read_document", "读取 Office 文档或 PDF 并提取文本内容（支持 docx / xlsx / pptx / pdf）。Excel 会按工作表输出行列文本，PPT 会逐页输出。适合分析、总结、修改文档内容。",
                    new Dictionary<string, string> { ["name"] = "文档文件名（含后缀，如 项目计划.docx），不要包含目录或盘符" },
                    new List<string> { "name" }),

                Tool("write_document", "生成或覆盖写入 Office 文档（支持 docx / xlsx / pptx）。修改文档的流程：先用 read_document 读取内容，改写后用本工具覆盖写入（样式会重置为默认）。"
                    + "内容格式约定——docx：Markdown 风格（# 标题、## 二级标题、- 列表项、**粗体**、*斜体*、空行分段）；"
                    + "xlsx：每行一个数据行、单元格用 Tab 分隔，独立一行 \"### 工作表名\" 开始新工作表；"
                    + "pptx：每页之间用独立一行 --- 分隔，每页第一行为标题、其余为正文。PDF 不支持生成。",
                    new Dictionary<string, string> {
                        ["name"] = "文档文件名（含后缀，如 报告.docx / 数据.xlsx / 演示.pptx）",
                        ["content"] = "按上述格式约定编写的文档内容"
                    },
                    new List<string> { "name", "content" }),

                Tool("write_file", "在用户授权的工作目录中写入文本文件（不存在则创建，存在则覆盖）。路径完全由 App 管理，你只需提供文件名、后缀和内容——不要提供任何目录或盘符。若尚未设置工作目录，会自动请用户选择。",
                    new Dictionary<string, string> {
                        ["name"] = "文件名（不含目录，如 notes 或 notes.md）",
                        ["ext"] = "文件后缀，不含点（如 txt、md、json、cs）。若 name 已含后缀可留空",
                        ["content"] = "要写入的内容"
                    },
                    new List<string> { "name", "content" }),

                Tool("create_folder", "在工作目录内创建文件夹，父级目录不存在会一并创建。",
                    new Dictionary<string, string> { ["path"] = "相对工作目录的文件夹路径，如 docs/2026" },
                    new List<string> { "path" }),

                Tool("delete_file", "删除工作目录内的一个文件。不可撤销，删前先用 list_files 确认路径。",
                    new Dictionary<string, string> { ["path"] = "相对工作目录的文件路径，可含子目录，如 notes/todo.txt" },
                    new List<string> { "path" }),

                Tool("delete_folder", "删除工作目录内的文件夹及其全部内容。不可撤销，务必先确认。",
                    new Dictionary<string, string> { ["path"] = "相对工作目录的文件夹路径" },
                    new List<string> { "path" }),

                Tool("move_file", "在工作目录内移动或重命名文件。目标父目录不存在会自动创建。",
                    new Dictionary<string, string> { ["from"] = "源文件相对路径", ["to"] = "目标相对路径（含新文件名）" },
                    new List<string> { "from", "to" }),

                Tool("set_working_directory", "请用户选择/更换 AI 的工作目录（通过系统文件夹选择器）。read_file、write_file、list_files 都在该目录内操作。当还没有工作目录、或需要切换目录时调用。",
                    new Dictionary<string, string>(),
                    new List<string>()),

                Tool("run_command", "在客户端本机执行 shell 命令（通过 full-trust 辅助进程调用 cmd.exe）。默认在工作目录内执行，可传相对子目录作为 cwd。适合：运行脚本、编译、git 操作、文件处理等。命令输出会返回给你分析。elevated 设为 true 可用管理员权限执行（会弹一次系统授权窗口），仅当操作确实需要管理员权限时使用（如写入系统盘或受保护目录、安装服务、修改系统设置）。注意：命令在用户电脑上真实执行，破坏性命令（删除、格式化等）请先向用户确认后再执行。",
                    new JObject
                    {
                        ["command"] = StringProp("要执行的命令，如 git status 或 python build.py"),
                        ["cwd"] = StringProp("执行目录（相对工作目录的子路径），留空 = 工作目录根"),
                        ["timeout_seconds"] = IntegerProp("超时秒数，默认 30，最大 600"),
                        ["elevated"] = BooleanProp("是否以管理员权限执行，默认 false。仅需要提权时使用")
                    },
                    new List<string> { "command" })
            };
        }

        /// <summary>构建官方 API 工具定义（沙盒/脚本模式）。</summary>
        private static List<JObject> BuildOfficialToolDefinitions()
        {
            // The schema for official mode, and the base for the third-party schema. read_skill is
            // answered from the local skill store. The rest are passed to
            // OfficialTools.ExecuteAsync once the permission and working-folder checks succeed.
            List<JObject> tools = new List<JObject>
            {
                Tool("read_skill", "按需读取随安装包提供的单个技能，name: documents/spreadsheets/presentations/lorlevel-product/cx-lorlevel-ui/lorlevel-web-ui/local-tools。",
                    new Dictionary<string, string> { ["name"] = "技能名称" },
                    new List<string> { "name" }),

                Tool("read_file", "读取工作目录内的文件。file_id 为相对工作目录的文件路径（可含子目录）。mode：metadata 返回文件大小与修改时间；text 返回文本内容（Word/Excel/PPT/PDF 自动提取文本）；markdown 返回适合阅读的 Markdown 内容。",
                    new Dictionary<string, string> { ["file_id"] = "相对工作目录的文件路径，如 notes.txt 或 docs/报告.docx", ["mode"] = "metadata / text / markdown，默认 text" },
                    new List<string> { "file_id" }),

                Tool("transform_file", "将工作目录内的文件转换为文本格式。operation：extract_markdown（提取为 Markdown）、csv_to_markdown（CSV 转 Markdown 表格）、json_pretty（JSON 美化）、text_to_markdown（文本转 Markdown）。返回转换后的内容。",
                    new Dictionary<string, string> { ["file_id"] = "相对工作目录的文件路径", ["operation"] = "extract_markdown / csv_to_markdown / json_pretty / text_to_markdown" },
                    new List<string> { "file_id", "operation" }),

                Tool("edit_file", "在工作目录内的文件中做精确文本替换（支持文本文件与 Word/PPT/Excel 文档）。replacements 为 1-32 组 {old_text, new_text}，每组精确匹配替换。Word/PPT/Excel 中在文本段落/单元格内匹配。修改会覆盖原文件。",
                    new JObject
                    {
                        ["file_id"] = StringProp("相对工作目录的文件路径"),
                        ["replacements"] = ArrayProp("替换组数组：[{old_text:\"原文\",new_text:\"新文\"},...]，1-32 组",
                            new JObject { ["type"] = "object", ["properties"] = new JObject { ["old_text"] = StringProp("要精确匹配的原文"), ["new_text"] = StringProp("替换后的新文本") }, ["required"] = new JArray("old_text", "new_text") })
                    },
                    new List<string> { "file_id", "replacements" }),

                Tool("create_artifact", "在工作目录内创建新文件（artifact）。format 支持 text/markdown/json/csv/docx/xlsx/pptx，content 为文件内容，file_name 指定文件名（未指定则自动命名）。成功后返回 file_id 供后续引用。Office 内容约定：docx 用 Markdown 风格（# 到 ##### 标题（# 后可不带空格，如 ####小结）、- 列表、**粗体**、*斜体*；| 开头连续行为表格，首行为表头；\"#smartart: 流程\" 后跟 \"- 节点\" 生成编号流程）；xlsx 每行一个数据行、单元格 Tab 分隔（\"### 工作表名\" 分表；首行自动表头样式；= 开头为公式；**值** 加粗）；pptx 用 --- 分页（首行标题其余正文（首行可为 # 标题，自动去 #）；正文中 # 到 ###### 级标题自动加粗并应用主题色；首行 \"#theme: 名称\" 指定主题 office/blue/green/purple/red/orange/dark；\"!img:相对路径\" 插入工作目录图片；\"#smartart: 流程\" 后跟 \"- 节点\" 生成图形节点列表；| 开头连续行为表格，首行为表头，自动生成带表头样式的表格）。内容要求：数据型内容应使用表格呈现（Word/PPT 均可），并在文档中加入你对数据的解读、总结与分析段落（不要只罗列数据，要写出你自己的理解和结论）。",
                    new Dictionary<string, string> { ["format"] = "text / markdown / json / csv / docx / xlsx / pptx", ["content"] = "文件内容（按上述约定）", ["file_name"] = "文件名（可选，如 报告.docx），未指定则自动命名" },
                    new List<string> { "format", "content" }),

                Tool("evnovio_setting", "对话式设置管理：查看/修改本机 CX LORLEVEL 设置（通知开关、开机自启、清除缓存、自定义 API 列表等）。action 为 resolve（推荐：传一句自然语言意图描述，如「清图片缓存」「关通知」，客户端自动映射到对应设置项并直接执行，映射不到会返回可用设置项清单）/ list（列出当前端可用设置项）/ get（读取某项当前值）/ set（修改某项）。当用户要求关闭/修改通知等一类设置时，先用 list 列出所有相关子项并询问用户要处理第几个还是全部；修改成功会返回真实效果（如清理的 MB 数、开关状态）并可撤销。设置类请求一律优先调用本工具，不要教用户手动操作。",
                    new JObject
                    {
                        ["action"] = StringProp("resolve / list / get / set"),
                        ["name"] = StringProp("resolve 时传意图描述；list 可留空列全部或传分类（如 notifications）；get/set 传设置项名"),
                        ["value"] = AnyProp("set 时的值（bool/字符串/数字/对象；clear_cache 传缓存类别；custom_api 传 {\"action\":\"add|remove\",...}）")
                    },
                    new List<string> { "action" })
            };

            // sandbox_exec is advertised only where the command bridge exists, so models on
            // platforms without it are not offered script execution from this list.
            if (CommandBridgeService.IsSupported)
            {
                tools.Add(Tool("sandbox_exec", "在客户端本机执行 PowerShell 脚本（Windows PowerShell，区别于网页版的 POSIX shell）。脚本在用户授权的工作目录内运行，file_ids 为脚本可访问的文件（相对路径，可选），output_path 为脚本输出文件（相对路径，可选），执行后其内容会一并返回。适合文件批量处理、格式化、调用本机工具等。timeout_seconds 为超时秒数（可选，默认 180，最大 600）。elevated 设为 true 可用管理员权限执行（会弹一次系统授权窗口），仅当脚本确实需要管理员权限时使用（如修改系统设置、访问受保护目录）。普通权限执行因权限不足失败时会自动以管理员权限重试一次。注意：文档相关的操作（创建/修改/插入图片等）请使用专门的文档工具（create_artifact / edit_file / insert_image），不要用 PowerShell 处理 Office 文档。",
                    new JObject
                    {
                        ["script"] = StringProp("PowerShell 脚本内容"),
                        ["file_ids"] = ArrayProp("脚本可访问的文件路径数组（可选）", StringProp("相对工作目录的文件路径")),
                        ["output_path"] = StringProp("脚本输出文件相对路径（可选），执行后返回其内容"),
                        ["timeout_seconds"] = IntegerProp("超时秒数（可选，默认 180，最大 600）"),
                        ["elevated"] = BooleanProp("是否以管理员权限执行，默认 false。仅需要提权时使用")
                    },
                    new List<string> { "script" }));
            }

            // insert_image and update_sheet are appended after the optional sandbox_exec entry.
            // The list order therefore changes with CommandBridgeService.IsSupported, but the tool
            // names stay the same.
            tools.Add(Tool("insert_image", "向文档插入一张图片，支持 Word（docx）与 PPT（pptx）。file_id 为文档路径（相对工作目录），image_file 为工作目录内已有图片（png/jpg/jpeg/gif/bmp）。"
                + "docx 插入到文档末尾；pptx 插入到 slide 参数指定页（1-based，不传则最后一页），请根据内容逻辑选择合适的页码。"
                + "图片会自动缩放以适配页面。如果工作目录里没有图片，请先让用户放置图片——图片必须来自工作目录内已有文件。"
                + "不要用 sandbox_exec 的 PowerShell 处理文档图片。",
                new JObject
                {
                    ["file_id"] = StringProp("文档路径（相对工作目录，docx 或 pptx）"),
                    ["image_file"] = StringProp("图片文件路径（相对工作目录）"),
                    ["slide"] = IntegerProp("PPT 页码（可选，1-based，默认最后一页，按内容选择合适页码）")
                },
                new List<string> { "file_id", "image_file" }));

            // cells is declared as a free-form object and charts as an array of objects, so the
            // schema leaves per-cell validation to the executing service.
            tools.Add(Tool("update_sheet", "定向更新 Excel（xlsx）：向指定单元格写入值/公式，并可附加图表。"
                + "cells 为 {单元格引用: 值} 对象，如 {\"B11\":\"=SUM(B2:B10)\",\"A13\":\"总计\",\"C5\":123}——以 = 开头视为公式，纯数字写入数值，其余写入文本；已有单元格会被覆盖。"
                + "charts 为可选数组：[{type:\"bar|line|pie\",range:\"B2:B10\",title:\"标题\",position:\"D2\"}]，range 为数据区域（类别取 range 左侧一列）；"
                + "position 可选，默认自动放在数据区下方的空白处（自动避让，绝不会覆盖已有数据）。"
                + "图表自动带横轴标题（类别列名）、纵轴标题（数值列名，含单位）和底部图例，尺寸随数据量自适应。"
                + "适合：在已有 Excel 中补计算、加汇总行、生成图表。",
                new JObject
                {
                    ["file_id"] = StringProp("xlsx 文件路径（相对工作目录）"),
                    ["sheet"] = StringProp("工作表名或序号（可选，默认第一个）"),
                    ["cells"] = ObjectProp("单元格写入对象：{\"A1\":\"文本\",\"B2\":123,\"B3\":\"=SUM(B1:B2)\"}"),
                    ["charts"] = ArrayProp("图表数组（可选）：[{type,range,title,position}]，position 可省略（自动避让数据区）", ObjectProp("图表配置对象"))
                },
                new List<string> { "file_id", "cells" }));

            // These five file tools are shared by both modes. Their names also appear in
            // IsOfficialToolName, which routes them to OfficialTools in third-party mode.
            tools.Add(Tool("list_files", "列出工作目录内容（path 可选，默认根目录），返回目录与文件（含大小）。",
                new Dictionary<string, string> { ["path"] = "相对子目录，留空 = 工作目录根" },
                new List<string>()));
            tools.Add(Tool("write_file", "写入（覆盖）工作目录内的文本文件，file_id 为相对路径，父目录不存在会自动创建。如需写入工作目录之外的位置（如 C:\\ 盘符或系统目录），可直接传完整路径（如 C:\\Test.txt），应用会自动以管理员权限写入（会弹一次系统授权窗口，用户确认后完成）。",
                new Dictionary<string, string> { ["file_id"] = "相对工作目录的文件路径（如 notes/todo.txt），或工作目录外的完整路径（如 C:\\Test.txt）", ["content"] = "要写入的内容" },
                new List<string> { "file_id", "content" }));
            tools.Add(Tool("copy_file", "在工作目录内复制文件（from 源路径，to 目标路径，目标已存在则覆盖）。",
                new Dictionary<string, string> { ["from"] = "源文件相对路径", ["to"] = "目标相对路径（含文件名）" },
                new List<string> { "from", "to" }));
            tools.Add(Tool("move_file", "在工作目录内移动/重命名文件（from 源路径，to 目标路径）。",
                new Dictionary<string, string> { ["from"] = "源文件相对路径", ["to"] = "目标相对路径（含文件名）" },
                new List<string> { "from", "to" }));
            tools.Add(Tool("delete_file", "删除工作目录内的文件，不可撤销。",
                new Dictionary<string, string> { ["file_id"] = "相对工作目录的文件路径" },
                new List<string> { "file_id" }));

            return tools;
        }

        /// <summary>构建第三方 API 工具定义（官方工具 + 选择工作目录）。</summary>
        private static List<JObject> BuildThirdPartyToolDefinitions()
        {
            // Starts from a fresh official list on every call, because RunAsync rebuilds the tools
            // array each round instead of caching it.
            List<JObject> tools = BuildOfficialToolDefinitions();
            // The only addition over the official schema. In non-official mode,
            // ExecuteToolCoreAsync handles this tool before any working-folder lookup, because its
            // purpose is to obtain that folder.
            tools.Add(Tool("set_working_directory", "请用户选择/更换 AI 的工作目录（通过系统文件夹选择器）。read_file、write_file、list_files 等都在该目录内操作。当还没有工作目录、或需要切换目录时调用。",
                new Dictionary<string, string>(),
                new List<string>()));
            return tools;
        }

        /// <summary>
        /// Convenience overload in which every parameter is a plain string property with the given
        /// description. Other types go through the JObject overload.
        /// </summary>
        private static JObject Tool(string name, string description, Dictionary<string, string> properties, List<string> required)
        {
            JObject propObj = new JObject();
            foreach (KeyValuePair<string, string> kv in properties)
            {
                propObj[kv.Key] = new JObject { ["type"] = "string", ["description"] = kv.Value };
            }
            return Tool(name, description, propObj, required);
        }

        /// <summary>
        /// Produces the OpenAI function-calling shape {type:"function", function:{name,
        /// description, parameters}}, with parameters as a JSON Schema object whose required array
        /// is copied from the list.
        /// </summary>
        private static JObject Tool(string name, string description, JObject properties, List<string> required)
        {
            return new JObject
            {
                ["type"] = "function",
                ["function"] = new JObject
                {
                    ["name"] = name,
                    ["description"] = description,
                    ["parameters"] = new JObject
                    {
                        ["type"] = "object",
                        ["properties"] = properties,
                        ["required"] = new JArray(required)
                    }
                }
            };
        }

        /// <summary>构造字符串类型的 JSON Schema 属性。</summary>
        private static JObject StringProp(string description)
        {
            return new JObject { ["type"] = "string", ["description"] = description };
        }

        /// <summary>构造整数类型的 JSON Schema 属性。</summary>
        private static JObject IntegerProp(string description)
        {
            return new JObject { ["type"] = "integer", ["description"] = description };
        }

        /// <summary>构造布尔类型的 JSON Schema 属性。</summary>
        private static JObject BooleanProp(string description)
        {
            return new JObject { ["type"] = "boolean", ["description"] = description };
        }

        /// <summary>构造对象类型的 JSON Schema 属性（允许附加其他字段）。</summary>
        private static JObject ObjectProp(string description)
        {
            return new JObject { ["type"] = "object", ["description"] = description };
        }

        /// <summary>构造数组类型的 JSON Schema 属性。</summary>
        private static JObject ArrayProp(string description, JObject items)
        {
            return new JObject { ["type"] = "array", ["description"] = description, ["items"] = items };
        }

        /// <summary>构造任意类型（anyOf）的 JSON Schema 属性。</summary>
        private static JObject AnyProp(string description)
        {
            // A value that may be a string, boolean, number or object. Arrays and null are not
            // among the anyOf alternatives.
            JObject obj = new JObject();
            obj["description"] = description;
            obj["anyOf"] = new JArray(
                new JObject { ["type"] = "string" },
                new JObject { ["type"] = "boolean" },
                new JObject { ["type"] = "number" },
                new JObject { ["type"] = "object" });
            return obj;
        }

        /// <summary>
        /// 执行一次多轮工具调用对话。
        /// messages 应已包含 system 提示词与用户消息；返回结果（成功或失败原因）。
        /// </summary>
        public async System.Threading.Tasks.Task<ConversationResult> RunAsync(
            string apiUrl,
            string apiKey,
            string model,
            List<JObject> messages,
            Func<System.Threading.Tasks.Task<StorageFolder>> workingFolderResolver,
            Action<string, string> deltaCallback,
            Action<string, string> reasoningCallback,
            Action<string, string, string, string, string> toolResultCallback,
            CancellationToken cancellationToken,
            JObject extraBodyFields = null,
            Action<HttpRequestMessage> requestConfigurator = null,
            Action<JObject> historyCallback = null)
        {
            // Read once per run. When local computer access is unsupported, toolsAllowed starts
            // false and no round ever sends tools, so the first reply is final unless it still
            // contains tool calls.
            bool supportsLocalPC = LocalComputerService.IsSupported;
            // A shallow copy. Appending and compaction change only this list, not the caller's,
            // but the JObject instances themselves are shared with the caller.
            List<JObject> working = new List<JObject>(messages);
            // Signature of the previous tool round. Together with repeatCount, it counts how many
            // consecutive rounds requested exactly the same set of calls.
            string lastSignature = null;
            int repeatCount = 0;

            // Switched off permanently for this run when a round with tools gets a qualifying 4xx.
            // All later rounds then go out without the tools array.
            bool toolsAllowed = supportsLocalPC;
            // Each iteration is one HTTP round trip. A rejected-tools retry also uses up an
            // iteration, so at most MaxTurns requests are sent.
            for (int turn = 0; turn < MaxTurns; turn++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Runs before building each request, because the previous round may have added
                // large tool results that push the estimate over MaxRequestEstimateTokens.
                CompactToolHistory(working);

                bool sendTools = supportsLocalPC && toolsAllowed;
                // stream is always requested. ReadStreamRoundAsync still accepts a plain JSON body
                // when the server ignores it.
                JObject requestBody = new JObject
                {
                    ["model"] = model,
                    ["messages"] = new JArray(working),
                    ["stream"] = true
                };
                if (sendTools)
                {
                    // Rebuilt every round from the static builders, so a change in
                    // CommandBridgeService.IsSupported is picked up on the next turn.
                    requestBody["tools"] = new JArray(_officialMode ? BuildOfficialToolDefinitions() : BuildThirdPartyToolDefinitions());
                    requestBody["tool_choice"] = "auto";
                    LogToolEvent("tools_sent", ((JArray)requestBody["tools"]).Count);
                }
                else
                {
                    LogToolEvent("tools_skipped");
                }

                // Applied after model, messages, stream and tools, so a caller-supplied key with
                // the same name replaces the engine's value. DeepClone keeps the caller's tokens
                // from being parented into this request body.
                if (extraBodyFields != null)
                {
                    foreach (KeyValuePair<string, JToken> kv in extraBodyFields)
                    {
                        requestBody[kv.Key] = kv.Value.DeepClone();
                    }
                }

                // A new message is needed each round because an HttpRequestMessage cannot be sent
                // twice.
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, apiUrl);
                if (!string.IsNullOrEmpty(apiKey))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                }
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
                request.Content = new StringContent(requestBody.ToString(Formatting.None), Encoding.UTF8, "application/json");
                // Runs last, so the configurator can replace the Authorization or Accept headers
                // or the content set above.
                requestConfigurator?.Invoke(request);

                // ResponseHeadersRead returns as soon as headers arrive, which lets
                // ReadStreamRoundAsync consume the body while it is still streaming.
                HttpResponseMessage response = await DiagnosticTransport.SendAsync(_httpClient, request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                try
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        string errorBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        int code = (int)response.StatusCode;
                        // 4xx 错误（避开 400 参数错误、429 限流）视为可能不兼容 OpenAI function calling 的 API，允许走客户端降级重试；
                        // 其他状态码（401/403/5xx 等）需要原样上抛以便诊断。
                        if (sendTools && code >= 400 && code < 500 && code != 400 && code != 429)
                        {
                            // Example: a 404 or 422 on a round that sent tools sets this flag and
                            // retries the same messages without tools. A 400, 429, 401, or any
                            // status after tools were already dropped falls through to the error
                            // result.
                            toolsAllowed = false;
                            LogToolEvent("tools_rejected", 1, code);
                            // continue still passes through the finally block below, so the
                            // rejected response is disposed before the retry.
                            continue;
                        }

                        // ExtractApiErrorMessage prefers error.message or message from a JSON body
                        // and otherwise returns the raw body.
                        return new ConversationResult { Success = false, Error = "自定义 API 返回 " + code + ": " + ExtractApiErrorMessage(errorBody) };
                    }

                    // Streams text and reasoning to the callbacks as they arrive. Tool calls are
                    // returned only after the whole round has been read.
                    StreamRoundResult stream = await ReadStreamRoundAsync(response, deltaCallback, reasoningCallback, cancellationToken).ConfigureAwait(false);
                    if (!string.IsNullOrEmpty(stream.Error))
                    {
                        return new ConversationResult { Success = false, Error = stream.Error };
                    }

                    // A round with no tool calls is the model's final answer. Its text has already
                    // reached deltaCallback, so nothing more is returned.
                    if (stream.ToolCalls == null || stream.ToolCalls.Count == 0)
                    {
                        return new ConversationResult { Success = true };
                    }

                    // Order-independent fingerprint of this round's calls. Two rounds that request
                    // the same name/argument pairs in a different order compare equal.
                    string signature = BuildToolSignature(stream.ToolCalls);
                    if (string.Equals(signature, lastSignature, System.StringComparison.Ordinal))
                    {
                        repeatCount++;
                    }
                    else
                    {
                        lastSignature = signature;
                        repeatCount = 1;
                    }
                    // Example: the same single read_file call returned ten rounds in a row gives
                    // repeatCount 1, 2, …, 10, and the tenth round stops here before anything
                    // executes. Any different round in between resets the count to 1.
                    if (repeatCount >= MaxRepeatedIdenticalTurns)
                    {
                        LogToolEvent("tool_loop_stopped", repeatCount);
                        return new ConversationResult { Success = false, Error = "检测到工具调用陷入重复循环（相同操作已连续执行 " + MaxRepeatedIdenticalTurns + " 轮），已自动停止以免空耗。请调整任务描述后重试。" };
                    }

                    // Replays the model's turn in the same shape the API produced. Each following
                    // tool message must reference one of these tool_calls ids.
                    JObject assistantMessage = new JObject
                    {
                        ["role"] = "assistant",
                        ["content"] = stream.Content ?? string.Empty
                    };
                    // Streamed reasoning is echoed back as reasoning_content only when non-blank,
                    // for APIs that expect the assistant's reasoning in the replayed history.
                    if (!string.IsNullOrWhiteSpace(stream.Reasoning))
                    {
                        assistantMessage["reasoning_content"] = stream.Reasoning;
                    }

                    JArray toolCallsArray = new JArray();
                    for (int i = 0; i < stream.ToolCalls.Count; i++)
                    {
                        ToolCallInfo call = stream.ToolCalls[i];
                        toolCallsArray.Add(new JObject
                        {
                            ["id"] = string.IsNullOrEmpty(call.Id) ? "call_" + i : call.Id,
                            ["type"] = "function",
                            ["function"] = new JObject
                            {
                                ["name"] = call.Name ?? string.Empty,
                                ["arguments"] = call.Arguments ?? "{}"
                            }
                        });
                    }
                    assistantMessage["tool_calls"] = toolCallsArray;
                    working.Add(assistantMessage);
                    // The history observer gets deep clones, so anything it changes cannot alter
                    // the messages sent in the next round.
                    historyCallback?.Invoke((JObject)assistantMessage.DeepClone());

                    // Calls run one after another in the model's order. Cancellation is checked
                    // between calls, so a cancel leaves any earlier results already appended.
                    for (int i = 0; i < stream.ToolCalls.Count; i++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        ToolCallInfo call = stream.ToolCalls[i];
                        string callId = string.IsNullOrEmpty(call.Id) ? "call_" + i : call.Id;
                        string toolName = call.Name ?? string.Empty;
                        string toolArgs = call.Arguments ?? "{}";
                        string toolResult = await ExecuteToolAsync(toolName, toolArgs, workingFolderResolver, cancellationToken).ConfigureAwait(false);
                        // The mobile prompt asks RunAsync to stop. The assistant message is
                        // already in history, but no tool message is added for this call or any
                        // later call in the round.
                        if (string.Equals(toolResult, UnsupportedMobileStopMarker, System.StringComparison.Ordinal))
                        {
                            return new ConversationResult { Success = true };
                        }

                        // Applied after the tool's own formatting, so even run_command output,
                        // already cut to 6000 characters, passes through the same 20000-character
                        // ceiling.
                        toolResult = CapToolResult(toolResult);

                        JObject toolMessage = new JObject
                        {
                            ["role"] = "tool",
                            ["tool_call_id"] = callId,
                            ["content"] = toolResult
                        };
                        working.Add(toolMessage);
                        historyCallback?.Invoke((JObject)toolMessage.DeepClone());

                        // The final argument is always empty here. The same result string is also
                        // sent through _progressCallback inside ExecuteToolCoreAsync for most
                        // tools.
                        toolResultCallback?.Invoke(callId, toolName, toolArgs, toolResult, string.Empty);
                    }
                }
                finally
                {
                    // Disposes the response on every exit path, including the error, loop-stop and
                    // early-return branches inside the try.
                    response.Dispose();
                }
            }

            // Reached only when every iteration sent a request and none ended the loop, whether
            // rounds were spent on tools or on the tools-rejected retry.
            return new ConversationResult { Success = false, Error = "已达到最大工具调用轮次（单条消息最多 " + MaxTurns + " 轮），请简化你的请求或拆分为多条消息。" };
        }

        /// <summary>
        /// Thrown by ParseChunk when a chunk carries an error message. ReadStreamRoundAsync catches
        /// it separately so the message becomes the round's Error without the generic "读取响应失败"
        /// prefix.
        /// </summary>
        private sealed class ToolApiException : Exception
        {
            public ToolApiException(string message) : base(message) { }
        }

        /// <summary>流式输出中正在累积的工具调用条目。</summary>
        private sealed class ToolCallAccumulator
        {
            /// <summary>
            /// Builds up one tool call across chunks. Id and Name are overwritten by any later
            /// non-empty value, and argument fragments are appended in arrival order.
            /// </summary>
            public string Id;
            public string Name;
            public readonly StringBuilder Arguments = new StringBuilder();
        }

        /// <summary>一个已完整解析的工具调用（用于执行与重放给模型）。</summary>
        private sealed class ToolCallInfo
        {
            /// <summary>
            /// A completed call after argument normalization, used both to replay the call to the
            /// model and to execute it.
            /// </summary>
            public string Id;
            public string Name;
            public string Arguments;
        }

        /// <summary>一轮流式回答的最终结果。</summary>
        private sealed class StreamRoundResult
        {
            /// <summary>
            /// Content and Reasoning stay null on error results. ToolCalls is empty but non-null
            /// when the round finished without calls.
            /// </summary>
            public string Content;
            public string Reasoning;
            public List<ToolCallInfo> ToolCalls = new List<ToolCallInfo>();
            public string Error;
        }

        /// <summary>
        /// Handles three body shapes: a real event stream read line by line, a JSON-typed body that
        /// still contains "data:" lines, and a single JSON object. After reading, it turns the
        /// accumulators into ToolCallInfo entries in index order.
        /// </summary>
        private async System.Threading.Tasks.Task<StreamRoundResult> ReadStreamRoundAsync(
            HttpResponseMessage response,
            Action<string, string> deltaCallback,
            Action<string, string> reasoningCallback,
            CancellationToken cancellationToken)
        {
            StringBuilder contentBuilder = new StringBuilder();
            StringBuilder reasoningBuilder = new StringBuilder();
            // Keyed by the tool call index from the stream. The sorted order makes the returned
            // calls follow index order, whatever order the fragments arrived in.
            SortedDictionary<int, ToolCallAccumulator> toolAccumulators = new SortedDictionary<int, ToolCallAccumulator>();
            DiagnosticTrace diagnostic = DiagnosticTrace.FromResponse(response, null);
            diagnostic.Model = "custom";
            using (DiagnosticStreamScope diagnosticScope = DiagnosticLog.Stream(diagnostic, cancellationToken))
            {
                try
                {
                    string mediaType = response.Content.Headers.ContentType?.MediaType;
                    // Any content type containing "json" (for example application/json) takes the
                    // buffered path. text/event-stream, and a missing content type, take the
                    // streaming reader.
                    bool isNonStream = !string.IsNullOrEmpty(mediaType) && mediaType.IndexOf("json", System.StringComparison.OrdinalIgnoreCase) >= 0;
                    if (isNonStream)
                    {
                        string nonStreamBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // Some servers label an SSE body as JSON. When "data:" appears anywhere,
                        // the body is split into non-empty lines and each line is parsed like a
                        // stream event.
                        if (nonStreamBody.IndexOf("data:", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            foreach (string rawLine in nonStreamBody.Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries))
                            {
                                diagnosticScope.ObserveLine(rawLine);
                                string content = rawLine.StartsWith("data:", System.StringComparison.OrdinalIgnoreCase)
                                    ? rawLine.Substring(5).TrimStart()
                                    : rawLine;
                                // The SSE terminator ends reading, and any lines after it are
                                // ignored.
                                if (string.Equals(content, "[DONE]", System.StringComparison.OrdinalIgnoreCase))
                                {
                                    break;
                                }

                                // Lines that are not JSON, such as "event:" lines, are dropped
                                // silently by ParseChunk.
                                ParseChunk(content, contentBuilder, reasoningBuilder, toolAccumulators, deltaCallback, reasoningCallback);
                            }
                        }
                        else if (!string.IsNullOrWhiteSpace(nonStreamBody))
                        {
                            // The whole body is handled as one chunk, so a non-streamed
                            // message.content and message.tool_calls go through the same parser as
                            // deltas.
                            diagnosticScope.ObservePayload(nonStreamBody, true);
                            ParseChunk(nonStreamBody, contentBuilder, reasoningBuilder, toolAccumulators, deltaCallback, reasoningCallback);
                        }
                    }
                    else
                    {
                        using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                        {
                            // A cancellation ends the loop quietly and a partial result is
                            // returned. The caller's next ThrowIfCancellationRequested then raises
                            // the cancellation.
                            while (!reader.EndOfStream && !cancellationToken.IsCancellationRequested)
                            {
                                string line = await reader.ReadLineAsync().ConfigureAwait(false);
                                diagnosticScope.ObserveLine(line);
                                // Blank lines separate SSE events and carry no data.
                                if (string.IsNullOrWhiteSpace(line))
                                {
                                    continue;
                                }

                                // Example: "data: {…}" becomes "{…}". A line without the prefix is
                                // passed through unchanged, so newline-delimited JSON streams also
                                // parse.
                                string content = line.StartsWith("data:", System.StringComparison.OrdinalIgnoreCase)
                                    ? line.Substring(5).TrimStart()
                                    : line;
                                if (string.Equals(content, "[DONE]", System.StringComparison.OrdinalIgnoreCase))
                                {
                                    break;
                                }

                                ParseChunk(content, contentBuilder, reasoningBuilder, toolAccumulators, deltaCallback, reasoningCallback);
                            }
                        }
                    }
                }
                catch (ToolApiException ex)
                {
                    diagnosticScope.Fail();
                    return new StreamRoundResult { Error = ex.Message };
                }
                catch (System.OperationCanceledException)
                {
                    diagnosticScope.Fail(true);
                    throw;
                }
                catch (System.Exception ex)
                {
                    diagnosticScope.Fail();
                    return new StreamRoundResult { Error = "读取响应失败: " + ex.Message };
                }

                // Text and reasoning gathered so far are kept even if the round also requested
                // tools. RunAsync puts the text into the replayed assistant message.
                StreamRoundResult result = new StreamRoundResult
                {
                    Content = contentBuilder.ToString(),
                    Reasoning = reasoningBuilder.ToString()
                };

                foreach (KeyValuePair<int, ToolCallAccumulator> kv in toolAccumulators)
                {
                    ToolCallAccumulator acc = kv.Value;
                    // Fragments that never received a function name, such as a stray
                    // arguments-only delta, are dropped rather than executed.
                    if (string.IsNullOrEmpty(acc.Name))
                    {
                        continue;
                    }

                    // Joined fragments can be a JSON object, a JSON string holding an object,
                    // blank, or something else. Normalization gives a compact object string or
                    // "{}" where possible.
                    string normalizedArguments = NormalizeToolArguments(acc.Arguments.ToString());
                    result.ToolCalls.Add(new ToolCallInfo
                    {
                        Id = string.IsNullOrEmpty(acc.Id) ? "call_" + kv.Key : acc.Id,
                        Name = acc.Name,
                        Arguments = normalizedArguments
                    });
                }

                return result;
            }
        }

        /// <summary>
        /// Parses one JSON event and folds it into the builders and accumulators. Text and
        /// reasoning are forwarded to the callbacks immediately. Non-JSON input and events without
        /// choices[0] contribute nothing except a possible error.
        /// </summary>
        private static void ParseChunk(
            string data,
            StringBuilder contentBuilder,
            StringBuilder reasoningBuilder,
            SortedDictionary<int, ToolCallAccumulator> toolAccumulators,
            Action<string, string> deltaCallback,
            Action<string, string> reasoningCallback)
        {
            JObject obj;
            try
            {
                // Any line that is not a JSON object, including keep-alive comments, is skipped
                // instead of failing the round.
                obj = JObject.Parse(data);
            }
            catch (JsonException)
            {
                return;
            }

            // A non-empty top-level error.message or message aborts the whole round through
            // ToolApiException, even if earlier chunks already streamed text.
            string error = obj.SelectToken("error.message")?.Value<string>()
                ?? obj.SelectToken("message")?.Value<string>();
            if (!string.IsNullOrEmpty(error))
            {
                throw new ToolApiException(error);
            }

            // Only the first choice is read. The top-level fallbacks in the content list below are
            // consulted only on events that also have a choices array.
            JObject choice = obj.SelectToken("choices[0]") as JObject;
            if (choice == null)
            {
                return;
            }

            // Different providers put reasoning in different fields. The first non-blank value in
            // this order wins, so a chunk carrying both delta.reasoning_content and
            // delta.reasoning contributes only the former.
            string reasoningValue = GetFirstText(
                choice.SelectToken("delta.reasoning_content"),
                choice.SelectToken("message.reasoning_content"),
                choice.SelectToken("delta.reasoning"),
                choice.SelectToken("message.reasoning"),
                choice.SelectToken("delta.thinking"),
                choice.SelectToken("message.thinking"),
                choice.SelectToken("reasoning_content"),
                choice.SelectToken("reasoning"),
                choice.SelectToken("thinking"));

            if (!string.IsNullOrEmpty(reasoningValue))
            {
                reasoningBuilder.Append(reasoningValue);
                reasoningCallback?.Invoke(reasoningValue, "reasoning");
            }

            // Same first-non-blank rule for answer text. Whitespace-only deltas are skipped by
            // GetFirstText, so a chunk whose content is only spaces or a newline adds nothing.
            string deltaContent = GetFirstText(
                choice.SelectToken("delta.content"),
                choice.SelectToken("message.content"),
                choice.SelectToken("text"),
                obj.SelectToken("output_text"),
                obj.SelectToken("response.output_text"),
                obj.SelectToken("text"),
                obj.SelectToken("generated_text"),
                obj.SelectToken("response"),
                obj.SelectToken("output"),
                obj.SelectToken("data"),
                obj.SelectToken("content"),
                obj.SelectToken("completion"),
                obj.SelectToken("answer"),
                obj.SelectToken("result"));

            if (!string.IsNullOrEmpty(deltaContent))
            {
                contentBuilder.Append(deltaContent);
                deltaCallback?.Invoke(deltaContent, "content");
            }

            // Streaming deltas put calls under delta.tool_calls and whole responses under
            // message.tool_calls. A present-but-null delta value also falls back to the message
            // form.
            JToken toolCallsToken = choice.SelectToken("delta.tool_calls");
            if (toolCallsToken == null || toolCallsToken.Type == JTokenType.Null)
            {
                toolCallsToken = choice.SelectToken("message.tool_calls");
            }
            JArray toolCalls = toolCallsToken as JArray;
            if (toolCalls == null)
            {
                return;
            }

            foreach (JToken item in toolCalls)
            {
                JObject tc = item as JObject;
                if (tc == null)
                {
                    continue;
                }

                // Resolves which accumulator a fragment belongs to: the explicit index first, then
                // a match on an earlier id, then a position derived from the existing keys.
                int? indexToken = tc["index"]?.Value<int?>();
                string callId = tc.Value<string>("id");
                int index = indexToken ?? -1;
                if (index < 0 && !string.IsNullOrEmpty(callId))
                {
                    foreach (KeyValuePair<int, ToolCallAccumulator> existing in toolAccumulators)
                    {
                        if (string.Equals(existing.Value.Id, callId, System.StringComparison.Ordinal))
                        {
                            index = existing.Key;
                            break;
                        }
                    }
                }
                if (index < 0)
                {
                    // Example: with accumulators at keys 0 and 1, an index-less fragment without
                    // an id continues key 1, while one with a new id opens key 2. With no
                    // accumulators yet, either kind goes to key 0.
                    index = toolAccumulators.Count == 0 ? 0 : (string.IsNullOrEmpty(callId) ? System.Linq.Enumerable.Max(toolAccumulators.Keys) : System.Linq.Enumerable.Max(toolAccumulators.Keys) + 1);
                }
                ToolCallAccumulator acc;
                if (!toolAccumulators.TryGetValue(index, out acc))
                {
                    acc = new ToolCallAccumulator();
                    toolAccumulators[index] = acc;
                }

                // Later fragments usually omit the id, so a non-empty id is kept once seen and
                // never cleared by a following chunk.
                if (!string.IsNullOrEmpty(callId))
                {
                    acc.Id = callId;
                }

                JObject function = tc.SelectToken("function") as JObject;
                if (function != null)
                {
                    string name = function.Value<string>("name");
                    if (!string.IsNullOrEmpty(name))
                    {
                        acc.Name = name;
                    }

                    JToken argsToken = function["arguments"];
                    if (argsToken != null && argsToken.Type != JTokenType.Null)
                    {
                        // Arguments normally arrive as string fragments to concatenate. Some
                        // servers send an already-parsed object, which is serialized compactly and
                        // appended as a whole.
                        string argsDelta = argsToken.Type == JTokenType.String ? argsToken.Value<string>() : argsToken.ToString(Formatting.None);
                        if (!string.IsNullOrEmpty(argsDelta))
                        {
                            acc.Arguments.Append(argsDelta);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Example: "{ \"a\": 1 }" becomes {"a":1}. A JSON string whose value is "{\"a\":1}" is
        /// unwrapped and normalized again. A blank value becomes "{}". Arrays, numbers and
        /// unparsable text are returned trimmed but otherwise unchanged.
        /// </summary>
        private static string NormalizeToolArguments(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return "{}";
            }
            string trimmed = raw.Trim();
            try
            {
                JToken token = JToken.Parse(trimmed);
                if (token.Type == JTokenType.Object)
                {
                    return token.ToString(Formatting.None);
                }
                if (token.Type == JTokenType.String)
                {
                    string inner = token.Value<string>();
                    return string.IsNullOrWhiteSpace(inner) ? "{}" : NormalizeToolArguments(inner);
                }
            }
            catch (JsonException) { }
            return trimmed;
        }

        /// <summary>
        /// Used only for non-success HTTP responses. Blank bodies get a fixed message, JSON bodies
        /// give their error text, and anything else is returned verbatim.
        /// </summary>
        private static string ExtractApiErrorMessage(string responseBody)
        {
            if (string.IsNullOrWhiteSpace(responseBody))
            {
                return "请求失败，服务未返回错误详情。";
            }
            try
            {
                JObject obj = JObject.Parse(responseBody);
                string message = obj.SelectToken("error.message")?.Value<string>() ?? obj.SelectToken("message")?.Value<string>();
                return message ?? responseBody;
            }
            catch (JsonException)
            {
                return responseBody;
            }
        }

        /// <summary>
        /// Returns the first candidate whose extracted text is not blank, or null when none
        /// qualifies. Callers list the fields in priority order.
        /// </summary>
        private static string GetFirstText(params JToken[] tokens)
        {
            foreach (JToken token in tokens)
            {
                string text = GetText(token);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text;
                }
            }
            return null;
        }

        /// <summary>
        /// Flattens the shapes providers use for text. A string is returned as is. An array joins
        /// the text or content of each element. An object descends into text or content. Numbers
        /// and booleans come back via ToString.
        /// </summary>
        private static string GetText(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            if (token.Type == JTokenType.String)
            {
                return token.Value<string>();
            }

            if (token.Type == JTokenType.Array)
            {
                List<string> parts = new List<string>();
                foreach (JToken item in (JArray)token)
                {
                    string text = GetText(item.SelectToken("text") ?? item.SelectToken("content") ?? item);
                    if (!string.IsNullOrEmpty(text))
                    {
                        parts.Add(text);
                    }
                }
                return parts.Count > 0 ? string.Join(string.Empty, parts) : null;
            }

            if (token.Type == JTokenType.Object)
            {
                return GetText(token.SelectToken("text") ?? token.SelectToken("content"));
            }

            return token.ToString();
        }

        /// <summary>执行一次工具调用并返回结果字符串（先发出 calling 进度事件）。</summary>
        private async System.Threading.Tasks.Task<string> ExecuteToolAsync(string name, string argsJson, Func<System.Threading.Tasks.Task<StorageFolder>> workingFolderResolver, CancellationToken cancellationToken)
        {
            // Logs a call event before and a result event after, even when the core returns an
            // error string. An exception from the core skips the second log.
            LogToolEvent("tool_call");
            string result = await ExecuteToolCoreAsync(name, argsJson, workingFolderResolver, cancellationToken).ConfigureAwait(false);
            LogToolEvent("tool_result");
            return result;
        }

        /// <summary>
        /// Dispatch order: parse the arguments, report "calling", then read_skill, then the
        /// mobile-unsupported check, then the official-mode branch, and finally the third-party
        /// path with its permission checks, working folder and local tools. Most failures come back
        /// as a result string for the model rather than an exception.
        /// </summary>
        private async System.Threading.Tasks.Task<string> ExecuteToolCoreAsync(string name, string argsJson, Func<System.Threading.Tasks.Task<StorageFolder>> workingFolderResolver, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            JObject args;
            try
            {
                // The arguments from ReadStreamRoundAsync are normalized, but a non-object result
                // such as "[1]" still fails here and is reported back to the model as invalid
                // JSON.
                args = JObject.Parse(argsJson ?? "{}");
            }
            catch (JsonException)
            {
                return "错误：工具参数不是有效的 JSON";
            }

            // Sent before any permission or folder check, so the UI shows the attempt even when it
            // is later refused.
            _progressCallback?.Invoke("calling", name, SummarizeArgs(name, args), argsJson, string.Empty);

            // 技能读取随应用本地提供，不走本机 App、也不需要工作目录或额外授权。
            if (string.Equals(name, "read_skill", System.StringComparison.Ordinal))
            {
                // The returned string is parsed as a JSON object to read success, and is then
                // handed back to the model unchanged.
                string skillJson = await LocalSkillService.ReadAsync(args.Value<string>("name")).ConfigureAwait(false);
                bool ok = JObject.Parse(skillJson).Value<bool>("success");
                _progressCallback?.Invoke(ok ? "result" : "error", name, ok ? "技能已读取" : "技能不可用", string.Empty, string.Empty);
                return skillJson;
            }

            // 移动端（Android/iOS）不支持在用户电脑上执行命令/脚本：向用户确认是否停止回复
            if (!CommandBridgeService.IsSupported && IsUnsupportedMobileTool(name))
            {
                // Reached only for run_command and sandbox_exec where the command bridge is
                // unavailable. It always returns the stop marker, which makes RunAsync end the
                // reply.
                return await PromptUnsupportedMobileToolAsync(name, args).ConfigureAwait(false);
            }

            if (_officialMode)
            {
                if (string.Equals(name, "set_working_directory", System.StringComparison.OrdinalIgnoreCase))
                {
                    return "当前对话不支持该工具。";
                }

                // A stored refusal wins first. Otherwise the call is prompted only if its
                // permission key is not yet granted, and a missing callback counts as Ignored.
                // Only an allowed decision adds the key.
                if (IsSensitiveTool(name, args))
                {
                    if (_permissionBlockedResult != null)
                    {
                        return _permissionBlockedResult;
                    }
                    string permissionKey = BuildPermissionKey(name, args);
                    if (!_grantedPermissions.Contains(permissionKey))
                    {
                        if (_permissionCallback == null)
                        {
                            _permissionBlockedResult = ToolPermissionResult.Serialize(ToolPermissionDecision.Ignored, "tool");
                            return _permissionBlockedResult;
                        }
                        string permDesc = BuildPermissionDescription(name, args);
                        string permFullDetail = BuildPermissionFullDetail(name, args);
                        ToolPermissionDecision decision = await _permissionCallback(name, permDesc, permFullDetail).ConfigureAwait(false);
                        if (!ToolPermissionResult.IsAllowed(decision))
                        {
                            _permissionBlockedResult = ToolPermissionResult.Serialize(decision, "tool");
                            return _permissionBlockedResult;
                        }
                        _grantedPermissions.Add(permissionKey);
                    }
                }

                // The permission prompt comes before the folder lookup. A user may therefore
                // approve an operation that then fails because no working folder is set.
                StorageFolder folder = await GetWorkingFolderAsync(workingFolderResolver).ConfigureAwait(false);
                if (folder == null)
                {
                    return "尚未设置工作目录。请先在附件菜单中开启「本地电脑」并选择工作目录。";
                }
                string result = await OfficialTools.ExecuteAsync(name, args, folder, cancellationToken).ConfigureAwait(false);
                // Failure is detected by the compact substring "success":false in OfficialTools'
                // result. It only changes the progress phase; the string goes to the model either
                // way.
                bool failed = result.Contains("\"success\":false");
                _progressCallback?.Invoke(failed ? "error" : "result", name, SummarizeArgs(name, args), argsJson, result);
                return result;
            }

            // Everything below is the non-official path. Any exception escaping it is reported to
            // the model as "工具执行出错" rather than aborting RunAsync.
            try
            {
                // Handled before the sensitive-tool check and the folder lookup, because it is how
                // a missing working folder gets chosen.
                if (string.Equals(name, "set_working_directory", System.StringComparison.OrdinalIgnoreCase))
                {
                    if (_permissionBlockedResult != null)
                    {
                        return _permissionBlockedResult;
                    }
                    if (_workingDirectoryCallback == null)
                    {
                        return "当前环境不支持选择文件夹";
                    }
                    try
                    {
                        string chosen = await _workingDirectoryCallback().ConfigureAwait(false);
                        // An empty choice, or one with the "permission:" prefix, counts as a
                        // refusal. It is stored like a permission denial, so later sensitive tools
                        // on this instance are refused too.
                        if (string.IsNullOrEmpty(chosen) || chosen.StartsWith("permission:", System.StringComparison.OrdinalIgnoreCase))
                        {
                            _permissionBlockedResult = ToolPermissionResult.FromDirectoryChoice(chosen);
                            return _permissionBlockedResult;
                        }
                        return "已设置工作目录：" + chosen + "。read_file / write_file / list_files 等工具都将在此目录内操作。";
                    }
                    catch (System.Exception ex)
                    {
                        return "设置工作目录出错: " + ex.Message;
                    }
                }

                // Same gate as the official branch. The permission key and prompt text come from
                // the same builders, so approvals granted here are recognized on later identical
                // calls.
                if (IsSensitiveTool(name, args))
                {
                    if (_permissionBlockedResult != null)
                    {
                        return _permissionBlockedResult;
                    }
                    string permissionKey = BuildPermissionKey(name, args);
                    if (!_grantedPermissions.Contains(permissionKey))
                    {
                        if (_permissionCallback == null)
                        {
                            _permissionBlockedResult = ToolPermissionResult.Serialize(ToolPermissionDecision.Ignored, "tool");
                            return _permissionBlockedResult;
                        }
                        string permDesc = BuildPermissionDescription(name, args);
                        string permFullDetail = BuildPermissionFullDetail(name, args);
                        ToolPermissionDecision decision = await _permissionCallback(name, permDesc, permFullDetail).ConfigureAwait(false);
                        if (!ToolPermissionResult.IsAllowed(decision))
                        {
                            _permissionBlockedResult = ToolPermissionResult.Serialize(decision, "tool");
                            return _permissionBlockedResult;
                        }
                        _grantedPermissions.Add(permissionKey);
                    }
                }

                // evnovio_setting 是 App 内置配置工具，不需要工作目录
                if (string.Equals(name, "evnovio_setting", System.StringComparison.OrdinalIgnoreCase))
                {
                    // A null folder is passed deliberately, because this tool works on app
                    // settings rather than files.
                    string settingResult = await OfficialTools.ExecuteAsync(name, args, null, cancellationToken).ConfigureAwait(false);
                    bool settingFailed = settingResult.Contains("\"success\":false");
                    _progressCallback?.Invoke(settingFailed ? "error" : "result", name, SummarizeArgs(name, args), argsJson, settingResult);
                    return settingResult;
                }

                // 其余工具均需工作目录（通过 AI 来源配置）；未设置则提示 set_working_directory
                StorageFolder workingFolder = await GetWorkingFolderAsync(workingFolderResolver).ConfigureAwait(false);
                if (workingFolder == null)
                {
                    return "尚未设置工作目录。请先调用 set_working_directory 让用户选择一个目录。";
                }

                // Names shared with the official schema go to OfficialTools with the resolved
                // folder. Only the names not in that list reach the local switch below.
                if (IsOfficialToolName(name))
                {
                    string officialResult = await OfficialTools.ExecuteAsync(name, args, workingFolder, cancellationToken).ConfigureAwait(false);
                    bool officialFailed = officialResult.Contains("\"success\":false");
                    _progressCallback?.Invoke(officialFailed ? "error" : "result", name, SummarizeArgs(name, args), argsJson, officialResult);
                    return officialResult;
                }

                string result;
                // Local-service tools that take bare file names or relative paths. Any other
                // unrecognized name falls to the unknown-tool message.
                switch (name)
                {
                    case "read_document":
                        result = await LocalComputerService.Instance.ReadDocumentAsync(workingFolder, Value(args, "name")).ConfigureAwait(false);
                        break;
                    case "write_document":
                        result = await LocalComputerService.Instance.WriteDocumentAsync(workingFolder, Value(args, "name"), Value(args, "content")).ConfigureAwait(false);
                        break;
                    case "create_folder":
                        result = await LocalComputerService.Instance.CreateFolderAsync(workingFolder, Value(args, "path")).ConfigureAwait(false);
                        break;
                    case "delete_folder":
                        result = await LocalComputerService.Instance.DeleteFolderAsync(workingFolder, Value(args, "path")).ConfigureAwait(false);
                        break;
                    case "run_command":
                        result = await ExecuteRunCommandAsync(args, workingFolder, cancellationToken).ConfigureAwait(false);
                        break;
                    default:
                        result = "错误：未知工具 \"" + name + "\"";
                        break;
                }

                // Heuristic error detection on the local services' text: a leading 错误, 权限不足 or
                // 用户拒绝, or 失败 anywhere. It only chooses the progress phase.
                bool failed = result != null && (result.StartsWith("错误") || result.Contains("失败") || result.StartsWith("权限不足") || result.StartsWith("用户拒绝"));
                _progressCallback?.Invoke(failed ? "error" : "result", name, SummarizeArgs(name, args), argsJson, result);
                return result;
            }
            catch (System.Exception ex)
            {
                return "工具执行出错：" + ex.Message;
            }
        }

        /// <summary>
        /// 工作目录取法（与网页版一致）：工作目录只在 AI 来源一个位置统一配置。
        /// 已设置则直接使用；未设置时工具返回【错误】，让 AI 调用 set_working_directory 自行让用户到设置里开启并选择，不再弹窗。
        /// </summary>
        private static async System.Threading.Tasks.Task<StorageFolder> GetWorkingFolderAsync(Func<System.Threading.Tasks.Task<StorageFolder>> workingFolderResolver)
        {
            // Returns null both when no resolver is supplied and when it throws, so callers need
            // only a single null check.
            if (workingFolderResolver == null)
            {
                return null;
            }
            try
            {
                return await workingFolderResolver().ConfigureAwait(false);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>执行 run_command：客户端通过 full-trust 辅助进程执行 shell 命令，cwd 限定在工作目录内。</summary>
        private static async System.Threading.Tasks.Task<string> ExecuteRunCommandAsync(JObject args, StorageFolder workingFolder, CancellationToken cancellationToken)
        {
            // The mobile prompt usually intercepts run_command first. This check covers any direct
            // call where the bridge is absent.
            if (!CommandBridgeService.IsSupported)
            {
                return "当前环境（移动端）不支持执行命令。";
            }

            string command = Value(args, "command");
            if (string.IsNullOrWhiteSpace(command))
            {
                return "错误：command 不能为空";
            }

            // 工作目录限定在 workingFolder 内；支持可选的相对子路径 cwd
            string cwd = workingFolder.Path;
            // Example: cwd "src/../x" is rejected, while "src/app" on folder D:\work gives
            // D:\work\src\app. Whether that directory exists is left to the command bridge.
            string requestedCwd = Value(args, "cwd");
            if (!string.IsNullOrWhiteSpace(requestedCwd))
            {
                List<string> segments = SafeRelativeSegments(requestedCwd);
                if (segments == null)
                {
                    return "错误：cwd 无效（不允许绝对路径、盘符或 .. 穿越）";
                }
                cwd = workingFolder.Path.TrimEnd('\\') + "\\" + string.Join("\\", segments);
            }

            // 超时：默认 30 秒
            int timeoutMs = 30000;
            string timeoutRaw = Value(args, "timeout_seconds");
            // timeout_seconds may come as a number or a numeric string, since Value reads either
            // as text. Unparsable input keeps the 30000 ms default.
            if (!string.IsNullOrWhiteSpace(timeoutRaw) && int.TryParse(timeoutRaw, out int timeoutSec))
            {
                timeoutMs = timeoutSec * 1000;
            }

            // Accepts a JSON boolean or a string such as "true". Anything unparsable leaves
            // elevated false.
            bool elevated = false;
            JToken elevToken = args?["elevated"];
            if (elevToken != null)
            {
                if (elevToken.Type == JTokenType.Boolean)
                {
                    elevated = elevToken.Value<bool>();
                }
                else
                {
                    bool.TryParse(elevToken.Value<string>(), out elevated);
                }
            }

            StringBuilder result = new StringBuilder();
            try
            {
                CommandBridgeService.CommandResult output = await CommandBridgeService.Instance.RunCommandAsync(command, cwd, timeoutMs, cancellationToken, elevated).ConfigureAwait(false);
                // On failure, the bridge's error and an elevation hint are returned. No stdout or
                // stderr is included in that case.
                if (!output.Success)
                {
                    result.Append("命令执行失败");
                    if (!string.IsNullOrEmpty(output.Error))
                    {
                        result.Append("：" + output.Error);
                    }
                    if (output.ElevationRequired)
                    {
                        result.Append("（需要管理员权限，请在系统授权窗口点击\"是\"后重试）");
                    }
                    return result.ToString();
                }

                // Tells the model whether elevation was requested, or whether the bridge retried
                // elevated on its own, because that affects how the exit code should be read.
                string elevNote = elevated ? "，管理员权限" : (output.RetriedElevated ? "，已自动以管理员权限重试成功" : "");
                result.Append("命令已执行（退出码 " + output.ExitCode + "，目录 " + cwd + elevNote + "）");
                if (!string.IsNullOrWhiteSpace(output.Stdout))
                {
                    result.Append("\n【输出】\n").Append(output.Stdout.TrimEnd());
                }
                if (!string.IsNullOrWhiteSpace(output.Stderr))
                {
                    result.Append("\n【错误输出】\n").Append(output.Stderr.TrimEnd());
                }
                // Shown only when a non-zero exit produced no output at all, so the model is not
                // left with a bare exit code.
                if (output.ExitCode != 0 && string.IsNullOrWhiteSpace(output.Stdout) && string.IsNullOrWhiteSpace(output.Stderr))
                {
                    result.Append("\n（命令无输出）");
                }

                string text = result.ToString();
                // Capped at 6000 characters here, before RunAsync applies the general
                // 20000-character cap.
                return text.Length > 6000 ? text.Substring(0, 6000) + "\n…[输出过长，已截断]" : text;
            }
            catch (System.OperationCanceledException)
            {
                return "命令执行已被取消。";
            }
            catch (System.Exception ex)
            {
                return "命令执行失败: " + ex.Message;
            }
        }

        /// <summary>清理相对路径：拆分、去掉 . 与盘符 : ，拒绝 .. 穿越。</summary>
        private static List<string> SafeRelativeSegments(string path)
        {
            // Returns null for anything that cannot be a safe relative path. Callers treat null as
            // invalid input.
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }
            // Example: "docs\\.\\2026" becomes "docs/./2026" and yields [docs, 2026]. "/etc" and
            // "C:foo" are rejected outright because of the leading slash or the colon.
            path = path.Replace('\\', '/').Trim();
            if (path.StartsWith("/") || path.Contains(":"))
            {
                return null;
            }
            List<string> segments = new List<string>();
            string[] parts = path.Split('/');
            foreach (string part in parts)
            {
                string seg = part.Trim();
                if (seg.Length == 0 || seg == ".")
                {
                    continue;
                }
                if (seg == "..")
                {
                    return null;
                }
                // Leading dots are removed, so ".git" becomes "git", and Windows-invalid filename
                // characters are stripped. A segment left empty, such as "...", rejects the whole
                // path.
                seg = seg.TrimStart('.');
                foreach (char ch in new[] { '<', '>', ':', '\"', '/', '\\', '|', '?', '*' })
                {
                    seg = seg.Replace(ch.ToString(), string.Empty);
                }
                seg = seg.Trim();
                if (seg.Length == 0)
                {
                    return null;
                }
                segments.Add(seg);
            }
            // A path made only of "." or empty segments, such as "./", yields null rather than an
            // empty list.
            return segments.Count > 0 ? segments : null;
        }

        /// <summary>从工具参数对象中取字符串字段，缺失时返回空串。</summary>
        private static string Value(JObject args, string key)
        {
            // Tokens that are not strings, such as numbers or booleans, come back as their text
            // form. A missing key, or a null args object, gives an empty string.
            JToken token = args?[key];
            return token?.Value<string>() ?? string.Empty;
        }

        /// <summary>把工具参数压缩为一句可读描述（如 "notes.txt"），用于进度事件的 detail。</summary>
        private static string SummarizeArgs(string toolName, JObject args)
        {
            // Picks the first non-empty value among a fixed list of common argument keys and
            // quotes it. Example: run_command with command "git status" shows "\"git status\"".
            if (args == null)
            {
                return string.Empty;
            }

            string[] keys = { "query", "path", "name", "file_id", "from", "command", "url", "title" };
            foreach (string key in keys)
            {
                string value = Value(args, key);
                if (!string.IsNullOrEmpty(value))
                {
                    return "\"" + value + "\"";
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Decides which third-party calls are routed to OfficialTools. It matches case-sensitively
        /// in the switch, apart from the explicit evnovio_setting check.
        /// </summary>
        private static bool IsOfficialToolName(string name)
        {
            if (string.Equals(name, "evnovio_setting", System.StringComparison.OrdinalIgnoreCase)) { return true; }
            switch (name)
            {
                case "read_file":
                case "edit_file":
                case "copy_file":
                case "move_file":
                case "transform_file":
                case "create_artifact":
                case "sandbox_exec":
                case "insert_image":
                case "update_sheet":
                case "list_files":
                case "write_file":
                case "delete_file":
                case "evnovio_setting":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// evnovio_setting is gated only for the actions SettingsToolService reports as sensitive.
        /// The listed write, delete, move, copy and execute tools are gated every time. Reads,
        /// listing and transforms never prompt.
        /// </summary>
        private static bool IsSensitiveTool(string name, JObject args)
        {
            if (string.Equals(name, "evnovio_setting", System.StringComparison.OrdinalIgnoreCase))
            {
                string action = Value(args, "action");
                string settingName = Value(args, "name");
                return SettingsToolService.IsSensitiveAction(action, settingName);
            }

            if (string.Equals(name, "edit_file", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "create_artifact", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "sandbox_exec", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "insert_image", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "update_sheet", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "copy_file", System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }


            return string.Equals(name, "write_file", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "write_document", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "delete_file", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "delete_folder", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "move_file", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "run_command", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The key sets how far an approval reaches. Example: approving run_command "git status"
        /// lets that exact command run again unprompted, while "git push" prompts again.
        /// create_artifact is keyed by format alone, and sandbox_exec by elevation plus the entire
        /// script.
        /// </summary>
        private static string BuildPermissionKey(string name, JObject args)
        {
            switch (name)
            {
                case "write_file": return "write_file:" + Value(args, "file_id");
                case "write_document": return "write_document:" + Value(args, "name");
                // Both argument spellings are included because the tool schemas differ. Official
                // delete_file sends file_id, giving "delete_file:notes/a.txt|", while
                // delete_folder sends path, giving "delete_folder:|docs".
                case "delete_file": case "delete_folder": return name + ":" + Value(args, "file_id") + "|" + Value(args, "path");
                case "copy_file": return "copy_file:" + Value(args, "from");
                case "move_file": return "move_file:" + Value(args, "from");
                case "edit_file": return "edit_file:" + Value(args, "file_id");
                case "create_artifact": return "create_artifact:" + Value(args, "format");
                case "sandbox_exec": return "sandbox_exec:" + Value(args, "elevated") + ":" + Value(args, "script");
                case "insert_image": return "insert_image:" + Value(args, "file_id");
                case "update_sheet": return "update_sheet:" + Value(args, "file_id");
                case "run_command": return "run_command:" + Value(args, "command");
                default: return name;
            }
        }

        /// <summary>构造完整详情（供用户查看）：脚本/命令等长内容完整返回，空字符串表示无需详情。</summary>
        private static string BuildPermissionFullDetail(string name, JObject args)
        {
            // Only scripts, commands and setting values have long detail to show. Every other tool
            // returns an empty string, which the callback reads as "no extra detail".
            if (string.Equals(name, "sandbox_exec", System.StringComparison.OrdinalIgnoreCase))
            {
                return Value(args, "script");
            }
            if (string.Equals(name, "run_command", System.StringComparison.OrdinalIgnoreCase))
            {
                return Value(args, "command");
            }
            if (string.Equals(name, "evnovio_setting", System.StringComparison.OrdinalIgnoreCase))
            {
                JToken valueToken = args?["value"];
                return valueToken?.ToString() ?? string.Empty;
            }
            return string.Empty;
        }

        /// <summary>
        /// Short text for the permission dialog. Content is previewed to about 80 characters, and
        /// the remaining lines state that the operation is in the working folder, cannot be undone,
        /// or overwrites the file.
        /// </summary>
        private static string BuildPermissionDescription(string name, JObject args)
        {
            switch (name)
            {
                case "evnovio_setting":
                {
                    string action = Value(args, "action");
                    string settingName = Value(args, "name");
                    string value = args?["value"]?.ToString() ?? string.Empty;
                    if (string.Equals(action, "action", System.StringComparison.OrdinalIgnoreCase)) return "执行应用设置操作：" + settingName + "（涉及删除/清理后果，请确认）";
                    if (string.Equals(action, "set", System.StringComparison.OrdinalIgnoreCase)) return "修改应用设置：" + settingName + (string.IsNullOrEmpty(value) ? "" : " = " + value) + "（涉及联网同步，请确认）";
                    return "操作应用设置：" + action + " " + settingName;
                }
                case "write_file":
                {
                    // The preview keeps the first 80 characters and adds an ellipsis only when
                    // more exist. Empty content gives an empty preview rather than an ellipsis.
                    string path = Value(args, "file_id"); string content = Value(args, "content"); int len = Math.Min(content.Length, 80); string preview = len > 0 ? content.Substring(0, len) + (content.Length > 80 ? "…" : string.Empty) : string.Empty;
                    return "写入文件：" + path + "（工作目录）\n内容预览：" + preview;
                }
                case "write_document":
                {
                    string docName = Value(args, "name"); string content = Value(args, "content"); int len = Math.Min(content.Length, 80); string preview = len > 0 ? content.Substring(0, len) + (content.Length > 80 ? "…" : string.Empty) : string.Empty;
                    return "生成/覆盖写入文档：" + docName + "（工作目录）\n内容预览：" + preview;
                }
                case "edit_file":
                {
                    // The dialog reports how many replacement pairs will be applied. A missing or
                    // non-array replacements value shows 0.
                    int replCount = 0; JArray replArr = args?["replacements"] as JArray; if (replArr != null) replCount = replArr.Count;
                    return "修改文件：" + Value(args, "file_id") + "（工作目录）\n共 " + replCount + " 组文本替换，会覆盖原文件";
                }
                case "create_artifact":
                    return "创建工作区文件（" + Value(args, "format") + " 格式，工作目录）\n内容预览：" + Truncate(Value(args, "content"), 80);
                case "sandbox_exec":
                    return "执行 PowerShell 脚本：\n" + Truncate(Value(args, "script"), 80) + "\n（在客户端电脑上真实执行，请确认脚本安全）";
                case "insert_image":
                    return "向 Word/PPT 文档插入图片：\n文档 " + Value(args, "file_id") + "\n图片 " + Value(args, "image_file") + "（工作目录，会覆盖保存）";
                case "update_sheet":
                    return "更新 Excel：" + Value(args, "file_id") + "（写入单元格/公式/图表，会覆盖保存）";
                case "copy_file":
                    return "复制文件：\n" + Value(args, "from") + "\n→ " + Value(args, "to") + "（工作目录）";
                case "delete_file":
                    return "删除文件：" + Value(args, "file_id") + "（工作目录内，不可撤销）";
                case "delete_folder":
                    return "删除文件夹及其全部内容：" + Value(args, "path") + "（工作目录内，不可撤销）";
                case "move_file":
                    return "移动/重命名文件：\n" + Value(args, "from") + "\n→ " + Value(args, "to");
                case "run_command":
                    return "执行命令：\n" + Value(args, "command") + "\n（在客户端电脑上真实执行，请确认命令安全）";
                default:
                    return name;
            }
        }

        /// <summary>
        /// Returns at most length characters plus an ellipsis. Null becomes an empty string.
        /// </summary>
        private static string Truncate(string value, int length)
        {
            if (value == null) { return string.Empty; }
            if (value.Length <= length) { return value; }
            return value.Substring(0, length) + "…";
        }

        /// <summary>
        /// 把本轮所有工具调用签名（名字+参数）排序后拼成一个指纹。
        /// 同一轮内的顺序稳定即可识别“完全相同”的重复调用。
        /// </summary>
        private static string BuildToolSignature(List<ToolCallInfo> toolCalls)
        {
            // Null names and arguments become empty strings, so a call with missing fields still
            // produces a stable signature.
            List<string> parts = new List<string>(toolCalls.Count);
            foreach (ToolCallInfo call in toolCalls)
            {
                parts.Add((call.Name ?? string.Empty) + "|" + (call.Arguments ?? string.Empty));
            }
            // Sorting before joining makes the fingerprint independent of call order. Example:
            // [read_file|{a}, list_files|{}] and the reverse both give
            // "list_files|{};;read_file|{a}".
            parts.Sort(StringComparer.Ordinal);
            return string.Join(";;", parts);
        }

        /// <summary>
        /// 当历史 token 超阈值时，把更早的工具调用/结果合并成一条系统摘要，
        /// 只保留最近 N 轮，防止请求体无限膨胀导致 API 报错。
        /// </summary>
        private static void CompactToolHistory(List<JObject> messages)
        {
            // Modifies the list in place, and only when the estimated token count exceeds
            // MaxRequestEstimateTokens. It collapses older tool rounds into one system note and
            // keeps the last KeepRecentToolExchanges rounds intact.
            if (messages == null || messages.Count == 0)
            {
                return;
            }
            // 只有在接近上下文上限时才压缩，避免过早丢失必要的工具历史。
            if (ContextCompressionService.EstimateTokens(messages) <= MaxRequestEstimateTokens)
            {
                return;
            }

            // 定位带 tool_calls 的索引（按需）
            List<int> toolCallIndices = new List<int>();
            // Each assistant message with a non-empty tool_calls array marks the start of one tool
            // round. The tool messages after it belong to that round.
            for (int i = 0; i < messages.Count; i++)
            {
                JArray calls = messages[i]["tool_calls"] as JArray;
                if (calls != null && calls.Count > 0)
                {
                    toolCallIndices.Add(i);
                }
            }

            // 最近 KeepRecentToolExchanges 轮之前的历史全部折叠
            if (toolCallIndices.Count <= KeepRecentToolExchanges + 1)
            {
                // With 11 or fewer tool rounds, nothing is collapsed even when over the token
                // limit, so at least two rounds are always folded at once.
                return;
            }

            // Example: with 15 tool rounds, keepStart is 5 and collapseEnd is the index of the
            // sixth round. Everything from the first round up to just before it, including
            // interleaved messages, is replaced by one note saying 5 rounds were omitted.
            int first = toolCallIndices[0];
            int keepStart = toolCallIndices.Count - KeepRecentToolExchanges;
            int collapseEnd = toolCallIndices[keepStart];
            if (collapseEnd <= first)
            {
                return;
            }

            int removedCount = keepStart;
            // Removing the range together with the replies and tool results inside it keeps each
            // remaining tool message paired with an assistant message that still lists its id.
            messages.RemoveRange(first, collapseEnd - first);
            messages.Insert(first, new JObject
            {
                ["role"] = "system",
                ["content"] = "（为节省上下文，此前的 " + removedCount + " 轮工具调用及其结果已省略；这些操作均已在本机实际执行完成。如确实需要旧结果，请重新调用相关工具。）"
            });
            LogToolEvent("context_compacted", removedCount);
        }

        /// <summary>硬顶截断：作为上下文工程的安全网，防止任何单个工具结果过大。</summary>
        private static string CapToolResult(string result)
        {
            // Null and short results pass through unchanged. Longer ones keep the first
            // MaxToolResultChars characters plus a marker, so the model can tell the text was cut.
            if (string.IsNullOrEmpty(result) || result.Length <= MaxToolResultChars)
            {
                return result;
            }
            return result.Substring(0, MaxToolResultChars) + "\n…[结果过长，已截断]";
        }

        /// <summary>
        /// 移动端（Android/iOS）不支持的工具：run_command / sandbox_exec。
        /// 两者都会在用户的电脑上执行命令行 / PowerShell 脚本，移动端无法执行，
        /// 因此向用户确认是否停止本次回复。
        /// </summary>
        private static bool IsUnsupportedMobileTool(string name)
        {
            // Both tools execute on the user's computer through the command bridge, which is why
            // they are intercepted where that bridge is unsupported.
            return string.Equals(name, "run_command", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "sandbox_exec", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>移动端工具被触发时的哨兵返回值：提示 RunAsync 终止本次回复。</summary>
        private const string UnsupportedMobileStopMarker = "__MOBILE_UNSUPPORTED_STOP__";

        /// <summary>
        /// 向用户确认：AI 要在移动端执行 run_command / sandbox_exec（该触发功能属于移动端不支持操作）。
        /// 始终弹确认框，让用户明确知晓并决定是否停止本次回复；
        /// 无权限请求回调或回调取消（返回 Ignored）时，也视为停止本次回复。
        /// 返回 UnsupportedMobileStopMarker（提示停止）。
        /// </summary>
        private async Task<string> PromptUnsupportedMobileToolAsync(string name, JObject args)
        {
            // Picks the user-facing wording by tool. Every name other than run_command is
            // described as script execution.
            string feature = string.Equals(name, "run_command", StringComparison.OrdinalIgnoreCase) ? "执行命令" : "执行脚本";
            string description = "AI 请求「" + feature + "」，但当前设备（移动端）不支持此功能，无法执行。是否停止本次回复？如需在电脑上使用该功能，请在其他设备上打开同一对话。";

            if (_permissionCallback != null)
            {
                try
                {
                    // The decision is ignored and an exception is swallowed. Whatever the user
                    // answers, the method still returns the stop marker.
                    await _permissionCallback(name, description, string.Empty).ConfigureAwait(false);
                }
                catch
                {
                    // 用户点击"取消"会使回调抛出，此时自然停止
                }
            }

            // Reports a "result" phase so the UI shows the stop message. The raw arguments are
            // re-serialized from the parsed object rather than taken from the original string.
            _progressCallback?.Invoke("result", name, SummarizeArgs(name, args), args.ToString(Formatting.None), "已停止本次回复：该功能在移动端不可用。");
            // RunAsync compares this value by ordinal equality and ends the reply as a success
            // without appending a tool message.
            return UnsupportedMobileStopMarker;
        }
    }
}
