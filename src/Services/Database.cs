/*
 * Stores chats, messages and attachments in a SQLite file, opening a new connection for each
 * public call with foreign keys switched on so the ON DELETE CASCADE links hold. Initialize
 * creates the tables and adds later columns; it must run before GetChats and the pin/council
 * setters, which name pinned, is_council and council_on. Writes stamp Unix seconds, and AddMessage
 * also bumps the chat's updated_at, which drives the sidebar order in GetChats. GetMessages loads
 * a chat's messages, then its attachments, and links them in memory. Deletes remove attachment
 * folders on disk first, then the row, leaving child rows to the cascade.
 */
using System;
using System.Collections.Generic;
using TorraRen.Models;
using Microsoft.Data.Sqlite;

namespace TorraRen.Services;

public sealed class Database
{
    /// <summary>
    /// Built once from AppPaths.DbPath in the constructor and reused by every Open call.
    /// </summary>
    private readonly string _connString;

    public Database()
    {
        // Directory setup runs here, before any connection to DbPath is opened.
        AppPaths.EnsureDirectories();
        _connString = new SqliteConnectionStringBuilder { DataSource = AppPaths.DbPath }.ToString();
    }

    // A fresh connection per operation. Opening a SQLite file is sub-millisecond —
    // far cheaper than the streaming generation this app does — so there is no
    // connection pool to contend on or hold a lock on between queries.
    private SqliteConnection Open()
    {
        var c = new SqliteConnection(_connString);
        c.Open();
        using var pragma = c.CreateCommand();
        // SQLite keeps foreign_keys per connection and off by default, so every fresh connection
        // must set it; without it, deleting a chat or message would leave its messages or
        // attachments behind instead of cascading.
        pragma.CommandText = "PRAGMA foreign_keys = ON;";
        pragma.ExecuteNonQuery();
        return c;
    }

    public void Initialize()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // IF NOT EXISTS makes this safe to rerun on every start. The role CHECK means AddMessage
        // throws for any role other than 'user' or 'assistant'. Fresh databases already get
        // model_name here, so the ALTER for it below fails and is ignored.
        cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS chats(
    id INTEGER PRIMARY KEY,
    title TEXT,
    model_id TEXT,
    created_at INTEGER,
    updated_at INTEGER
);
CREATE TABLE IF NOT EXISTS messages(
    id INTEGER PRIMARY KEY,
    chat_id INTEGER,
    role TEXT CHECK(role IN ('user','assistant')),
    content TEXT,
    model_name TEXT,
    created_at INTEGER,
    FOREIGN KEY(chat_id) REFERENCES chats(id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS idx_messages_chat ON messages(chat_id);
CREATE TABLE IF NOT EXISTS attachments(
    id INTEGER PRIMARY KEY,
    message_id INTEGER NOT NULL,
    original_filename TEXT NOT NULL,
    storage_path TEXT NOT NULL,
    mime_type TEXT NOT NULL,
    size_bytes INTEGER NOT NULL,
    extracted_text TEXT,
    created_at INTEGER NOT NULL,
    FOREIGN KEY(message_id) REFERENCES messages(id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS idx_attachments_msg ON attachments(message_id);";
        cmd.ExecuteNonQuery();

        // Migrate: add model_name and pinned if missing
        try
        {
            // On a database that already has the column, ALTER throws and the empty catch discards
            // it, which makes each of these migrations repeatable.
            using var alter = conn.CreateCommand();
            alter.CommandText = "ALTER TABLE messages ADD COLUMN model_name TEXT";
            alter.ExecuteNonQuery();
        }
        catch { }
        try
        {
            using var alter2 = conn.CreateCommand();
            // DEFAULT 0 gives existing chats an unpinned value, so they sort after pinned ones in
            // GetChats.
            alter2.CommandText = "ALTER TABLE chats ADD COLUMN pinned INTEGER DEFAULT 0";
            alter2.ExecuteNonQuery();
        }
        catch { }
        // chats.council_on persists whether the chat is in roundtable mode across
        // refresh + navigate-away (the live ViewModel flag is in-memory only).
        // Add columns when they're missing; an existing column makes ALTER fail and is ignored.
        foreach (var col in new[] { "is_council", "council_on" })
        {
            try
            {
                using var alter3 = conn.CreateCommand();
                // The column name is spliced in from the fixed array above, since a column name
                // can't be bound as a parameter.
                alter3.CommandText = $"ALTER TABLE chats ADD COLUMN {col} INTEGER DEFAULT 0";
                alter3.ExecuteNonQuery();
            }
            catch { }
        }
        // Also add reasoning columns to messages when missing.
        foreach (var col in new[] { "reasoning TEXT", "reasoning_ms INTEGER" })
        {
            try
            {
                using var alterR = conn.CreateCommand();
                // Each array entry carries its own type, so both columns go through one ALTER
                // template.
                alterR.CommandText = $"ALTER TABLE messages ADD COLUMN {col}";
                alterR.ExecuteNonQuery();
            }
            catch { }
        }

        // Repair titles that leaked `<think></think>` tags into the sidebar.
        // Idempotent: replaces any title containing `<think` or `</think`
        // with a stripped trim.
        try
        {
            using var repair = conn.CreateCommand();
            // The paired tag is removed first, then any lone opening or closing tag. For example
            // "<think></think> Hello" becomes " Hello" and trims to "Hello";
            // "<think>abc</think>Hi" becomes "abcHi", because only the tags are removed, not the
            // text between them.
            repair.CommandText = @"UPDATE chats
SET title = TRIM(REPLACE(REPLACE(REPLACE(title, '<think></think>', ''), '<think>', ''), '</think>', ''))
WHERE title LIKE '%<think%' OR title LIKE '%</think%'";
            repair.ExecuteNonQuery();
        }
        catch { }
    }

    /// <summary>
    /// Leaves updated_at alone, so pinning moves a chat into the pinned group without changing its
    /// order by recency. An unknown id updates no row and raises no error.
    /// </summary>
    public void SetPinned(long chatId, bool pinned)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE chats SET pinned=$p WHERE id=$id";
        cmd.Parameters.AddWithValue("$p", pinned ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", chatId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Writes is_council; the sticky roundtable flag lives in the separate council_on column
    /// written by SetCouncilOn.
    /// </summary>
    public void SetCouncil(long chatId, bool isCouncil)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE chats SET is_council=$c WHERE id=$id";
        cmd.Parameters.AddWithValue("$c", isCouncil ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", chatId);
        cmd.ExecuteNonQuery();
    }

    // Persist whether sticky roundtable mode is on for a chat.
    public void SetCouncilOn(long chatId, bool on)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE chats SET council_on=$c WHERE id=$id";
        cmd.Parameters.AddWithValue("$c", on ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", chatId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Whole seconds, so writes made within the same second share a timestamp and tie in the
    /// updated_at ordering.
    /// </summary>
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public long CreateChat(string title, string modelId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        var now = Now();
        // The trailing SELECT returns the new row id, which ExecuteScalar passes back.
        // last_insert_rowid is tracked per connection, and this connection is fresh, so it can
        // only refer to this insert.
        cmd.CommandText = "INSERT INTO chats(title, model_id, created_at, updated_at) VALUES($t,$m,$c,$u); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$t", title);
        cmd.Parameters.AddWithValue("$m", modelId);
        cmd.Parameters.AddWithValue("$c", now);
        cmd.Parameters.AddWithValue("$u", now);
        return (long)(cmd.ExecuteScalar() ?? 0L);
    }

    public void UpdateChatTitle(long chatId, string title)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Unlike RenameChat, this also bumps updated_at and so moves the chat up in GetChats.
        cmd.CommandText = "UPDATE chats SET title=$t, updated_at=$u WHERE id=$id";
        cmd.Parameters.AddWithValue("$t", title);
        cmd.Parameters.AddWithValue("$u", Now());
        cmd.Parameters.AddWithValue("$id", chatId);
        cmd.ExecuteNonQuery();
    }

    public void UpdateChatModel(long chatId, string modelId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE chats SET model_id=$m, updated_at=$u WHERE id=$id";
        cmd.Parameters.AddWithValue("$m", modelId);
        cmd.Parameters.AddWithValue("$u", Now());
        cmd.Parameters.AddWithValue("$id", chatId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Persists a message; <paramref name="reasoning"/> is the chain-of-thought head that preceded
    /// the model's <c>&lt;/think&gt;</c> token. <paramref name="reasoningMs"/> is how long the
    /// model spent in reasoning. Null for non-reasoning turns.
    /// </summary>
    public long AddMessage(long chatId, string role, string content, string? modelName = null,
        string? reasoning = null, int? reasoningMs = null)
    {
        using var conn = Open();
        var now = Now();
        long id;
        using (var cmd = conn.CreateCommand())
        {
            // The insert and the chat timestamp update share one connection and the same now
            // value; last_insert_rowid again gives the new message id.
            cmd.CommandText = @"INSERT INTO messages(chat_id, role, content, model_name, reasoning, reasoning_ms, created_at) VALUES($c,$r,$t,$m,$rz,$rm,$n);
SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$c", chatId);
            cmd.Parameters.AddWithValue("$r", role);
            cmd.Parameters.AddWithValue("$t", content);
            cmd.Parameters.AddWithValue("$m", (object?)modelName ?? DBNull.Value);
            // An empty reasoning string is stored as NULL, not ''. GetMessages treats a NULL
            // reasoning as a reason to search the content for legacy think tags.
            cmd.Parameters.AddWithValue("$rz", !string.IsNullOrEmpty(reasoning) ? (object)reasoning : DBNull.Value);
            cmd.Parameters.AddWithValue("$rm", (object?)reasoningMs ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$n", now);
            id = (long)(cmd.ExecuteScalar() ?? 0L);
        }
        using var cmd2 = conn.CreateCommand();
        // Bumping the parent chat makes a chat with a new message sort first among its pin group
        // in GetChats.
        cmd2.CommandText = "UPDATE chats SET updated_at=$n WHERE id=$c";
        cmd2.Parameters.AddWithValue("$n", now);
        cmd2.Parameters.AddWithValue("$c", chatId);
        cmd2.ExecuteNonQuery();
        return id;
    }

    /// <summary>Rename a chat without touching its updated_at time.</summary>
    public void RenameChat(long chatId, string title)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE chats SET title=$t WHERE id=$id";
        cmd.Parameters.AddWithValue("$t", title);
        cmd.Parameters.AddWithValue("$id", chatId);
        cmd.ExecuteNonQuery();
    }

    public List<ChatRecord> GetChats()
    {
        var list = new List<ChatRecord>();
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Pinned chats come first, then the most recently updated. has_reasoning counts messages
        // that either have a stored reasoning or still embed a think tag in their content; only
        // whether the count is nonzero is used. NULL flags in the older columns read as false
        // below.
        cmd.CommandText = @"SELECT c.id, c.title, c.model_id, c.created_at, c.updated_at, c.pinned, c.is_council, c.council_on,
    (SELECT COUNT(*) FROM messages m WHERE m.chat_id = c.id AND (m.reasoning IS NOT NULL OR m.content LIKE '%<think>%')) AS has_reasoning
FROM chats c ORDER BY c.pinned DESC, c.updated_at DESC";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new ChatRecord
            {
                Id = r.GetInt64(0),
                Title = r.IsDBNull(1) ? "" : r.GetString(1),
                ModelId = r.IsDBNull(2) ? "" : r.GetString(2),
                CreatedAt = r.GetInt64(3),
                UpdatedAt = r.GetInt64(4),
                IsPinned = !r.IsDBNull(5) && r.GetInt64(5) != 0,
                IsCouncil = !r.IsDBNull(6) && r.GetInt64(6) != 0,
                CouncilOn = !r.IsDBNull(7) && r.GetInt64(7) != 0,
                HasReasoning = !r.IsDBNull(8) && r.GetInt64(8) != 0,
            });
        }
        return list;
    }

    public List<MessageRecord> GetMessages(long chatId)
    {
        var list = new List<MessageRecord>();
        var lookup = new Dictionary<long, MessageRecord>();
        using var conn = Open();

        using (var cmd = conn.CreateCommand())
        {
            // Ordering by id gives insertion order, which is the conversation order.
            cmd.CommandText = "SELECT id, chat_id, role, content, model_name, created_at, reasoning, reasoning_ms FROM messages WHERE chat_id=$c ORDER BY id ASC";
            cmd.Parameters.AddWithValue("$c", chatId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var m = new MessageRecord
                {
                    Id = r.GetInt64(0),
                    ChatId = r.GetInt64(1),
                    Role = r.GetString(2),
                    Content = r.IsDBNull(3) ? "" : r.GetString(3),
                    ModelName = r.IsDBNull(4) ? "" : r.GetString(4),
                    CreatedAt = r.GetInt64(5),
                };
                if (!r.IsDBNull(6)) m.Reasoning = r.GetString(6);
                if (!r.IsDBNull(7)) m.ReasoningDurationMs = (int)r.GetInt64(7);
                // LEGACY: messages saved BEFORE the reasoning column existed still have
                // <think>...</think> tags embedded inside Content. Lift them out into
                // Reasoning on read so the UI renders the collapsible card and the
                // visible bubble doesn't show raw thinking text.
                if (r.IsDBNull(6) && m.Content.Contains("<think>"))
                {
                    // The lazy match takes only the first complete think block, and Singleline
                    // lets it span newlines. For example "<think>plan</think>Answer" gives
                    // Reasoning "plan" and Content "Answer"; any later think block stays in
                    // Content.
                    var rm = System.Text.RegularExpressions.Regex.Match(m.Content, @"<think>(.*?)</think>",
                        System.Text.RegularExpressions.RegexOptions.Singleline);
                    if (rm.Success)
                    {
                        m.Reasoning = rm.Groups[1].Value.Trim();
                        m.Content = (m.Content.Substring(0, rm.Index) + m.Content.Substring(rm.Index + rm.Length)).Trim();
                        // No duration was ever saved for these legacy messages, so it is set to 0.
                        m.ReasoningDurationMs = 0;
                    }
                    else
                    {
                        // Handles an opening tag that was never closed: everything after it is
                        // treated as reasoning. For example "Hi<think>half" gives Content "Hi" and
                        // Reasoning "half".
                        var start = m.Content.IndexOf("<think>", StringComparison.Ordinal);
                        if (start >= 0)
                        {
                            m.Reasoning = m.Content.Substring(start + "<think>".Length).Trim();
                            m.Content = m.Content.Substring(0, start).Trim();
                            m.ReasoningDurationMs = 0;
                        }
                    }
                }
                list.Add(m);
                // Indexes each message by id so the attachment pass can attach files without
                // querying per message.
                lookup[m.Id] = m;
            }
        }

        using (var cmd2 = conn.CreateCommand())
        {
            // One joined query fetches every attachment in the chat, instead of one query per
            // message; ordering by id keeps each message's files in upload order.
            cmd2.CommandText = @"SELECT a.id, a.message_id, a.original_filename, a.storage_path, a.mime_type, a.size_bytes, a.extracted_text, a.created_at
FROM attachments a JOIN messages m ON a.message_id = m.id WHERE m.chat_id=$c ORDER BY a.id ASC";
            cmd2.Parameters.AddWithValue("$c", chatId);
            using var r2 = cmd2.ExecuteReader();
            while (r2.Read())
            {
                var msgId = r2.GetInt64(1);
                // Skips any attachment whose message was not loaded in the first pass.
                if (lookup.TryGetValue(msgId, out var msg))
                {
                    msg.Attachments.Add(new Attachment
                    {
                        Id = r2.GetInt64(0),
                        MessageId = msgId,
                        OriginalFilename = r2.GetString(2),
                        StoragePath = r2.GetString(3),
                        MimeType = r2.GetString(4),
                        SizeBytes = r2.GetInt64(5),
                        ExtractedText = r2.IsDBNull(6) ? "" : r2.GetString(6),
                        CreatedAt = r2.GetInt64(7),
                    });
                }
            }
        }

        return list;
    }

    public long AddAttachment(long messageId, string originalFilename, string storagePath, string mimeType, long sizeBytes, string? extractedText)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO attachments(message_id, original_filename, storage_path, mime_type, size_bytes, extracted_text, created_at)
VALUES($m,$f,$p,$t,$s,$x,$c); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$m", messageId);
        cmd.Parameters.AddWithValue("$f", originalFilename);
        cmd.Parameters.AddWithValue("$p", storagePath);
        cmd.Parameters.AddWithValue("$t", mimeType);
        cmd.Parameters.AddWithValue("$s", sizeBytes);
        // A null extractedText is stored as NULL, and GetMessages reads it back as "".
        cmd.Parameters.AddWithValue("$x", (object?)extractedText ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$c", Now());
        return (long)(cmd.ExecuteScalar() ?? 0L);
    }

    // Distinct attachment folders referenced by message(s) — used to delete files on disk when
    // a chat or a message is removed. The folder is the directory holding the stored file.
    private List<string> AttachmentFolders(string whereClause, long id)
    {
        var folders = new List<string>();
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // The where clause is concatenated in, so callers pass only fixed SQL fragments and supply
        // the id through $id.
        cmd.CommandText = "SELECT DISTINCT a.storage_path FROM attachments a " + whereClause;
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var path = r.GetString(0);
            // DISTINCT works on file paths, so two files in one folder yield the same folder
            // twice; the Exists check in DeleteFolders lets the second pass do nothing.
            var dir = System.IO.Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir)) folders.Add(dir);
        }
        return folders;
    }

    private static void DeleteFolders(IEnumerable<string> folders)
    {
        foreach (var dir in folders)
        {
            // Recursive delete removes the whole folder, including any other files stored in it.
            try { if (System.IO.Directory.Exists(dir)) System.IO.Directory.Delete(dir, recursive: true); }
            catch { /* OS may still hold a file handle — leak the dir, do not crash */ }
        }
    }

    public void DeleteMessage(long messageId)
    {
        // Folders are collected before the row is deleted, because the cascade removes the
        // attachment rows and their storage paths along with the message.
        DeleteFolders(AttachmentFolders("WHERE a.message_id=$id", messageId));
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM messages WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", messageId);
        cmd.ExecuteNonQuery();
    }

    public void DeleteChat(long chatId)
    {
        // The attachment paths are found through the chat's messages first; deleting the chat then
        // cascades to its messages and from them to their attachments.
        DeleteFolders(AttachmentFolders("JOIN messages m ON a.message_id=m.id WHERE m.chat_id=$id", chatId));
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM chats WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", chatId);
        cmd.ExecuteNonQuery();
    }
}
