using System;
using System.Collections.Generic;

namespace JalriNia {
    /// <summary>
    /// One world chat line from the server, as JavaScriptSerializer fills it from the welcome's
    /// chatHistory.
    /// </summary>
    internal sealed class ChatRecord {
        public string messageId { get; set; }
        public string nickname { get; set; }
        public string text { get; set; }
        public long serverTimeMs { get; set; }
        /// <summary>
        /// The same "nickname：text" the live notices show; a blank nickname leaves the text alone.
        /// </summary>
        public string DisplayLine() {
            return string.IsNullOrWhiteSpace(nickname) ? text : nickname + "：" + text;
        }
    }

    /// <summary>
    /// The history pane's model: records in arrival order, oldest first. offset counts the rows
    /// scrolled back from the newest, so 0 shows the latest page.
    /// </summary>
    internal sealed class ChatHistory {
        const int PageRows = 5;
        readonly List<ChatRecord> records = new List<ChatRecord>();
        readonly HashSet<string> ids = new HashSet<string>();
        int offset;
        public event Action Changed = delegate { };

        /// <summary>
        /// A null history means the server sent none yet.
        /// </summary>
        public ChatHistory(ChatRecord[] initial) {
            if (initial != null) foreach (var record in initial) Keep(record);
        }

        /// <summary>
        /// Skips what OnlinePlay would refuse (no id, blank text, more than 60 characters) and ids
        /// already kept, since the welcome's ids never enter OnlinePlay's seen set.
        /// </summary>
        bool Keep(ChatRecord record) {
            if (record == null || string.IsNullOrEmpty(record.messageId) || string.IsNullOrWhiteSpace(record.text) ||
                record.text.Length > ChatComposer.MessageLimit || !ids.Add(record.messageId)) return false;
            records.Add(record);
            return true;
        }

        /// <summary>
        /// While scrolled back, the offset grows with the new record so the same rows stay in view.
        /// </summary>
        public void Add(ChatRecord record) {
            if (!Keep(record)) return;
            if (offset > 0) offset++;
            Changed();
        }

        public void Latest() { offset = 0; }

        /// <summary>
        /// Up to five records ending offset rows before the newest, oldest first.
        /// </summary>
        public List<ChatRecord> Page() {
            int end = records.Count - offset, start = Math.Max(0, end - PageRows);
            return records.GetRange(start, end - start);
        }

        /// <summary>
        /// Positive steps go back to older rows. The offset stops where the oldest record is the
        /// top of visibleRows rows. For example, 16 records and 5 rows allow offsets 0 to 11.
        /// </summary>
        public void Scroll(int steps, int visibleRows) {
            int next = Math.Max(0, Math.Min(records.Count - visibleRows, offset + steps));
            if (next == offset) return;
            offset = next;
            Changed();
        }

        internal static void Verify() {
            var history = new ChatHistory(new[] {
                new ChatRecord { messageId = "a", nickname = "旅客", text = "早" },
                new ChatRecord { messageId = "", text = "no id" },
                new ChatRecord { messageId = "b", text = "   " },
                new ChatRecord { messageId = "c", text = new string('长', 61) },
                new ChatRecord { messageId = "a", text = "repeat" } });
            if (new ChatHistory(null).Page().Count != 0 || history.Page().Count != 1 ||
                    history.Page()[0].DisplayLine() != "旅客：早") {
                throw new InvalidOperationException("The history keeps only the lines the live chat would show.");
            }
            int changes = 0;
            history.Changed += delegate { changes++; };
            for (int i = 1; i <= 7; i++) history.Add(new ChatRecord { messageId = i.ToString(), text = "第" + i + "条" });
            history.Add(new ChatRecord { messageId = "3", text = "again" });
            if (changes != 7 || history.Page().Count != 5 || history.Page()[0].messageId != "3" ||
                    history.Page()[4].messageId != "7") {
                throw new InvalidOperationException("The history opens on the newest five lines and skips repeated ids.");
            }
            history.Scroll(10, 5);
            if (history.Page()[0].messageId != "a" || history.Page()[4].messageId != "4") {
                throw new InvalidOperationException("Scrolling back stops at the oldest line.");
            }
            history.Add(new ChatRecord { messageId = "8", text = "新消息" });
            history.Scroll(-1, 5);
            if (history.Page()[0].messageId != "1") {
                throw new InvalidOperationException("A new line does not move an older page out of view.");
            }
            history.Latest();
            if (history.Page()[4].messageId != "8") {
                throw new InvalidOperationException("Reopening the history returns to the newest line.");
            }
        }
    }
}
