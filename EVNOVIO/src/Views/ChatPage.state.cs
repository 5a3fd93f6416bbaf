using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using EVNOVIO.Models;
using EVNOVIO.Services;
using Windows.Foundation.Metadata;
using Windows.Storage;
using Windows.System;
using Windows.UI.Xaml.Controls;

namespace EVNOVIO.Views
{
    /// <summary>
    /// 聊天页面 - 状态字段。
    /// </summary>
    public sealed partial class ChatPage : Page
    {
        // ==================== 会话 ====================
        private string _sessionId;
        private string _sessionKind;
        private bool _isTemporaryChat;
        private bool _isCustomLocalChat;
        /// <summary>
        /// Starts as an empty list rather than null, so reads before any session loads see zero
        /// messages.
        /// </summary>
        private List<ChatMessage> _messages = new List<ChatMessage>();
        private int _sessionLoadVersion;
        private bool _isNavigatedAway;
        private bool _isStandaloneSuspensionSubscribed;
        /// <summary>
        /// Taken when the page is constructed, so it is the queue of the constructing thread.
        /// GetForCurrentThread returns null on a thread that has no dispatcher queue.
        /// </summary>
        private readonly DispatcherQueue _dispatcherQueue = DispatcherQueue.GetForCurrentThread();

        // ==================== 发送与流式回复 ====================
        private bool _isSending;
        private bool _isStreaming;
        private Guid _activeStreamId;
        /// <summary>
        /// A private lock object, so no code outside this page can take the same lock.
        /// </summary>
        private readonly object _streamContentLock = new object();
        private readonly StringBuilder _currentAiContent = new StringBuilder();
        private readonly StringBuilder _currentAiReasoning = new StringBuilder();
        private bool _isStreamRenderPending;
        private int _lastRenderedContentLength;
        private StackPanel _currentAiContainer;
        private TextBlock _currentStreamTextBlock;
        private Windows.UI.Xaml.FrameworkElement _currentStreamContent;
        private Button _currentReasoningToggle;
        private TextBlock _currentReasoningTextBlock;
        private FontIcon _currentReasoningArrow;
        private ProgressRing _thinkingRing;
        private TextBlock _thinkingStatusText;
        private Button _thinkingStatusToggle;
        private bool _thinkingStatusExpanded;
        private Border _imageGenerationStatusBubble;
        private ProgressRing _imageGenerationRing;
        private TextBlock _imageGenerationStatusText;
        private StackPanel _streamActivityPanel;
        /// <summary>
        /// Ordinal comparer: tool keys match case-sensitively and independent of culture, so keys
        /// that differ only in case get separate rows.
        /// </summary>
        private readonly Dictionary<string, Tuple<TextBlock, TextBlock>> _streamToolRows = new Dictionary<string, Tuple<TextBlock, TextBlock>>(StringComparer.Ordinal);
        private ResearchProgressState _researchProgress = new ResearchProgressState();
        private bool _researchRenderPending;
        private ResearchProgressCard _researchProgressCard;
        private readonly List<string> _currentSearchImages = new List<string>();
        private bool _showSearchImagesForCurrentRequest;
        private readonly List<string> _sessionArtifacts = new List<string>();
        private readonly List<SettingChange> _sessionSettingChanges = new List<SettingChange>();
        private StackPanel _lastReplyWrapper;
        private bool _isScrollPending;

        // ==================== 编辑、重新生成、引用、反馈 ====================
        private int _editingMessageIndex = -1;
        private string _regenerationPendingMessageId;
        private string _regenerationPendingReplyId;
        private string _newAssistantMessageId;
        private ChatMessage _quotedMessage;
        /// <summary>
        /// Uses the default comparer for ChatMessage. Unless that type overrides equality, only the
        /// same object instance finds its entry.
        /// </summary>
        private readonly Dictionary<ChatMessage, string> _messageFeedback = new Dictionary<ChatMessage, string>();

        // ==================== 模型与模式 ====================
        private string _selectedModel = "auto";
        private string _selectedModelDisplayName;
        private ResearchOptions _researchOptions;
        private string _researchAccount;
        private bool _researchDialogOpen;
        private bool _syncingAttachMenuToggles;
        private bool _isCompressingContext;
        private int _modeSwitchHintVersion;
        private bool _isRecognizingSpeech;

        // ==================== 桌面菜单 ====================
        private Flyout _desktopAttachFlyout;
        private Flyout _desktopModelFlyout;
        private StackPanel _desktopModelPanel;
        private Border _desktopCustomModelSeparator;
        private TextBlock _desktopCustomModelHeader;
        private Button _desktopLocalComputerMenuButton;
        private Button _desktopThinkingModeMenuButton;
        private Button _desktopInternetSearchMenuButton;
        private Button _desktopCompressContextMenuButton;
        private Button _desktopAutoCompressMenuButton;
        private readonly Dictionary<Button, TextBlock> _desktopMenuLabels = new Dictionary<Button, TextBlock>();
        private readonly Dictionary<Button, FontIcon> _desktopMenuChecks = new Dictionary<Button, FontIcon>();

        // ==================== 附件 ====================
        private ChatAttachment _pendingAttachment;
        private StorageFile _pendingFile;
        private StorageFolder _clipboardAttachmentFolder;
        private StorageFolder _sharedFileStagingFolder;
        private bool _importingAttachment;

        // ==================== 工作目录与工具授权 ====================
        private StorageFolder _workingDirectoryFolder;
        private bool _workingDirectoryEnabled;
        private StorageFolder _rememberedWorkingDirectoryFolder;
        private string _pendingWorkingDirectoryToken;
        private TaskCompletionSource<ToolPermissionDecision> _toolPermissionTcs;
        private string _toolPermissionToolName;
        private string _toolPermissionFullDetail;
        /// <summary>
        /// Ordinal, so a tool name is remembered only in its exact casing.
        /// </summary>
        private readonly HashSet<string> _alwaysAllowedTools = new HashSet<string>(StringComparer.Ordinal);
        private TaskCompletionSource<string> _directoryPermissionTcs;
        private bool _isAnalysisDirectoryPickerActive;
        private int _analysisDirectoryPanelHideVersion;

        // ==================== 文件与设置变更装饰 ====================
        private readonly Dictionary<string, Tuple<Dictionary<string, List<string>>, List<string>>> _artifactDecorationCache =
            new Dictionary<string, Tuple<Dictionary<string, List<string>>, List<string>>>(StringComparer.Ordinal);
        private readonly Dictionary<string, Dictionary<string, List<SettingChange>>> _settingChangeDecorationCache =
            new Dictionary<string, Dictionary<string, List<SettingChange>>>(StringComparer.Ordinal);
        private Dictionary<string, List<string>> _artifactFilesByContent = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        private List<string> _legacyArtifactFileIds = new List<string>();
        private Dictionary<string, List<SettingChange>> _settingChangesByContent = new Dictionary<string, List<SettingChange>>(StringComparer.Ordinal);
        private readonly HashSet<string> _renderedArtifactFileIds = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _decorationWarmupInFlight = new HashSet<string>(StringComparer.Ordinal);

        // ==================== 设备能力 ====================
        private double ChatFontSize => ServerConfig.GetChatFontSize();

        /// <summary>
        /// Also re-read on each access rather than cached.
        /// </summary>
        private static bool Uses14393Compatibility => ServerConfig.Is14393CompatibilityModeForced();

        /// <summary>
        /// Checked by name at run time, so the page can still run on system builds that lack
        /// UIElement.ContextFlyout.
        /// </summary>
        private static bool IsContextFlyoutAvailable => ApiInformation.IsPropertyPresent("Windows.UI.Xaml.UIElement", "ContextFlyout");

        // The compatibility UI (Mobile and older builds) shows messages in read-only text boxes.
        private static bool IsTextSelectionAvailable => !DeviceCompatibilityService.UseCompatibilityUi;

        /// <summary>
        /// Likewise, OCR is offered only when the OcrEngine type exists on this system.
        /// </summary>
        private static bool IsOcrAvailable => ApiInformation.IsTypePresent("Windows.Media.Ocr.OcrEngine");

        /// <summary>流式事件闭包：页面、流 id 与事件。</summary>
        private sealed partial class StreamEventScope
        {
            public ChatPage page;

            public Guid streamId;

            public ChatEvent chatEvent;
        }
    }
}
