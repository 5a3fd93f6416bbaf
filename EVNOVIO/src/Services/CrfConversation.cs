/*
 * Holds one exported or imported conversation snapshot: its title, model, working directory,
 * source tag, messages, and signature status and timestamp.
 */
using System.Collections.Generic;

namespace EVNOVIO.Services
{
    /// <summary>对话快照（.crf）：含消息与签名元数据，用于导出/导入。</summary>
    public sealed class CrfConversation
    {
        /// <summary>
        /// Messages starts as an empty list, though the setter can still replace it.
        /// </summary>
        public CrfConversation()
        {
            Messages = new List<ChatMessage>();
        }

        public string Title { get; set; }

        public string Model { get; set; }

        public string WorkDirectory { get; set; }

        public string Source { get; set; } = "custom";

        public List<ChatMessage> Messages { get; set; }

        public CrfSignatureStatus SignatureStatus { get; set; }

        public long SignatureTimestamp { get; set; }
    }
}
