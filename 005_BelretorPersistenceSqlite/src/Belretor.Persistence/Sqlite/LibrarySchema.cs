using Dapper;
using Microsoft.Data.Sqlite;
using System;
using System.IO;
using System.Linq;

namespace Belretor.Persistence.Sqlite;

internal static class LibrarySchema
{
    /// <summary>
    /// Highest schema version this code writes and accepts; Validate rejects anything above it and
    /// MarkVersionEight stamps the same number.
    /// </summary>
    internal const int Version = 8;

    /// <summary>
    /// Expects an empty database: tables are created without IF NOT EXISTS, so an existing table
    /// makes the script throw, and the uncommitted transaction is rolled back when disposed.
    /// </summary>
    internal static void Create(SqliteConnection db)
    {
        using SqliteTransaction transaction = db.BeginTransaction();
        // Base version-1 schema. The partial unique index one_pending_save allows at most one
        // pending save intent per chapter, while completed and conflict rows may repeat.
        // Timestamps are UTC ISO-8601 text with milliseconds.
        db.Execute("""
CREATE TABLE schema_migrations(version INTEGER PRIMARY KEY, applied_at TEXT NOT NULL);
CREATE TABLE series(id TEXT PRIMARY KEY, title TEXT NOT NULL, kind TEXT NOT NULL CHECK(kind IN ('standalone','series')), sort_order INTEGER NOT NULL);
CREATE TABLE books(id TEXT PRIMARY KEY, series_id TEXT NOT NULL REFERENCES series(id), title TEXT NOT NULL, sort_order INTEGER NOT NULL, cover_asset TEXT);
CREATE TABLE chapters(id TEXT PRIMARY KEY, book_id TEXT NOT NULL REFERENCES books(id), title TEXT NOT NULL,
    sort_order INTEGER NOT NULL, revision INTEGER NOT NULL CHECK(revision>=0), content_hash TEXT NOT NULL, word_count INTEGER NOT NULL);
CREATE TABLE chapter_revisions(id TEXT PRIMARY KEY, chapter_id TEXT NOT NULL REFERENCES chapters(id), revision INTEGER NOT NULL,
    title TEXT NOT NULL, body_markdown TEXT NOT NULL, source TEXT NOT NULL CHECK(source IN ('save','autosave','restore','external')), created_at TEXT NOT NULL);
CREATE INDEX revision_chapter ON chapter_revisions(chapter_id, revision DESC);
CREATE TABLE save_intents(id TEXT PRIMARY KEY, chapter_id TEXT NOT NULL REFERENCES chapters(id), old_revision INTEGER NOT NULL,
    old_hash TEXT NOT NULL, old_body TEXT NOT NULL, new_hash TEXT NOT NULL, new_body TEXT NOT NULL, new_title TEXT NOT NULL,
    source TEXT NOT NULL CHECK(source IN ('save','autosave','restore','external')), file_existed INTEGER NOT NULL,
    status TEXT NOT NULL CHECK(status IN ('pending','completed','conflict')), conflict_path TEXT);
CREATE UNIQUE INDEX one_pending_save ON save_intents(chapter_id) WHERE status='pending';
CREATE TABLE change_outbox(operation_id TEXT PRIMARY KEY, chapter_id TEXT REFERENCES chapters(id), revision INTEGER NOT NULL,
    kind TEXT NOT NULL, created_at TEXT NOT NULL);
INSERT INTO schema_migrations VALUES(1,strftime('%Y-%m-%dT%H:%M:%fZ','now'));
PRAGMA user_version=1;
""", transaction: transaction);
        // Each step stamps its own version row and user_version, so these calls must run in
        // ascending version order; AddPublishing stamps nothing, and MarkVersionEight records
        // version 8 after it.
        AddSavedPassages(db, transaction);
        MarkVersionThree(db, transaction);
        AddBible(db, transaction);
        AddAgents(db, transaction);
        AddContinuity(db, transaction);
        AddConversations(db, transaction);
        AddPublishing(db, transaction);
        MarkVersionEight(db, transaction);
        transaction.Commit();
    }

    /// <summary>
    /// project, when given, runs inside the same transaction after all steps, so its writes commit
    /// or roll back together with the schema changes and are covered by the final foreign-key
    /// check.
    /// </summary>
    internal static void Upgrade(SqliteConnection db, int fromVersion, Action<SqliteTransaction>? project = null)
    {
        db.Execute("PRAGMA foreign_keys=OFF");
        try
        {
            using SqliteTransaction transaction = db.BeginTransaction();
            // Only a version-1 database lacks darlings; from version 2 on the table already
            // exists.
            if (fromVersion == 1) AddSavedPassages(db, transaction);
            if (fromVersion < 3)
            {
        // Rebuilds series so that sort_order is NOT NULL, filling it from rowid; for example, rows
        // with rowids 1, 2 and 3 get sort orders 1, 2 and 3, which keeps insertion order.
        db.Execute("""
CREATE TABLE series_new(id TEXT PRIMARY KEY, title TEXT NOT NULL,
    kind TEXT NOT NULL CHECK(kind IN ('standalone','series')), sort_order INTEGER NOT NULL);
INSERT INTO series_new SELECT id,title,kind,rowid FROM series;
DROP TABLE series;
ALTER TABLE series_new RENAME TO series;
ALTER TABLE books ADD COLUMN cover_asset TEXT;
""", transaction: transaction);
                // With enforcement off, this check is what confirms that every books.series_id
                // still matches a series row after the rebuild; any row returned aborts the whole
                // upgrade.
                if (db.Query("PRAGMA foreign_key_check", transaction: transaction).Any()) throw new InvalidDataException("Series migration failed its reference check.");
                MarkVersionThree(db, transaction);
            }
            if (fromVersion < 4) AddBible(db, transaction);
            if (fromVersion < 5) AddAgents(db, transaction);
            // A version-6 database can lack continuity_records, a shape ValidateCapabilities
            // accepts, so table presence also decides; AddContinuity uses INSERT OR IGNORE because
            // such a database already has a version-6 migration row.
            if (fromVersion < 6 || !HasTable(db, "continuity_records", transaction)) AddContinuity(db, transaction);
            if (fromVersion < 7) AddConversations(db, transaction);
            // Publishing depends only on table presence: a version-6 database may already hold all
            // four publishing tables, and then this step is skipped while continuity is added
            // above instead.
            if (!HasTable(db, "publishing_settings", transaction)) AddPublishing(db, transaction);
            MarkVersionEight(db, transaction);
            project?.Invoke(transaction);
            // Runs after project, so both the migration steps and the project writes must leave no
            // dangling references before commit.
            if (db.Query("PRAGMA foreign_key_check", transaction: transaction).Any()) throw new InvalidDataException("The conversation migration failed its reference check.");
            transaction.Commit();
        }
        finally
        {
            // Runs after the using block has disposed the transaction, so a failed upgrade is
            // already rolled back when enforcement is restored.
            db.Execute("PRAGMA foreign_keys=ON");
        }
    }

    private static void MarkVersionThree(SqliteConnection db, SqliteTransaction transaction) => db.Execute("""
INSERT INTO schema_migrations VALUES(3,strftime('%Y-%m-%dT%H:%M:%fZ','now')); PRAGMA user_version=3;
""",transaction:transaction);

    /// <summary>
    /// The CHECK on the byte length of body_markdown rejects an empty passage; start_offset must be
    /// zero or more.
    /// </summary>
    private static void AddSavedPassages(SqliteConnection db, SqliteTransaction transaction) => db.Execute("""
CREATE TABLE darlings(id TEXT PRIMARY KEY, book_id TEXT NOT NULL REFERENCES books(id),
    source_chapter_id TEXT NOT NULL REFERENCES chapters(id), source_chapter_title TEXT NOT NULL,
    source_revision INTEGER NOT NULL, source_content_hash TEXT NOT NULL, start_offset INTEGER NOT NULL CHECK(start_offset>=0),
    body_markdown TEXT NOT NULL CHECK(length(CAST(body_markdown AS BLOB))>0), created_at TEXT NOT NULL);
CREATE INDEX darling_book ON darlings(book_id, created_at DESC, id);
INSERT INTO schema_migrations VALUES(2,strftime('%Y-%m-%dT%H:%M:%fZ','now'));
PRAGMA user_version=2;
""", transaction: transaction);
    /// <summary>
    /// Also adds object_id to change_outbox; rows already present get NULL.
    /// </summary>
    private static void AddBible(SqliteConnection db, SqliteTransaction transaction) => db.Execute("""
CREATE TABLE bible_entries(id TEXT PRIMARY KEY,series_id TEXT NOT NULL REFERENCES series(id),
    entry_type TEXT NOT NULL CHECK(entry_type IN ('character','place','lore')),title TEXT NOT NULL,
    body_markdown TEXT NOT NULL,aliases TEXT NOT NULL,revision INTEGER NOT NULL CHECK(revision>0));
CREATE INDEX bible_series ON bible_entries(series_id);
ALTER TABLE change_outbox ADD COLUMN object_id TEXT;
INSERT INTO schema_migrations VALUES(4,strftime('%Y-%m-%dT%H:%M:%fZ','now')); PRAGMA user_version=4;
""",transaction:transaction);

    /// <summary>
    /// Returns the stored version after checks in this order: range 1 to Version, quick_check,
    /// reference check, table shape for version 6 and up, then continuity kinds. These reads run
    /// outside any transaction and write nothing.
    /// </summary>
    internal static int Validate(SqliteConnection db)
    {
        int version = db.ExecuteScalar<int>("PRAGMA user_version");
        if (version is < 1 or > Version) throw new InvalidDataException($"Library database version {version} is unsupported. Open it with a compatible Belretor version or restore a backup into a new folder. This folder has not been changed.");
        if (db.ExecuteScalar<string>("PRAGMA quick_check") != "ok") throw new InvalidDataException("The library database is damaged. Keep this folder and restore a backup into a new folder.");
        if (db.Query("PRAGMA foreign_key_check").Any()) throw new InvalidDataException("The library database has broken references. Keep this folder and restore a backup into a new folder.");
        if (version >= 6) ValidateCapabilities(db, version);
        if (version >= 6 && HasTable(db, "continuity_records"))
        {
            // Each distinct kind must be one that Belretor.Core.Cloud.ContinuityRecords.IsKind
            // accepts; a single unknown kind refuses the whole database.
            var kinds = db.Query<string>("SELECT DISTINCT kind FROM continuity_records");
            if (kinds.Any(kind => !Belretor.Core.Cloud.ContinuityRecords.IsKind(kind))) throw new InvalidDataException("This library contains continuity data unsupported by this Belretor version. Update Belretor before opening; no records were changed.");
        }
        return version;
    }
    /// <summary>
    /// The type='table' filter ignores indexes, views and triggers, so only a real table with that
    /// exact name makes this true.
    /// </summary>
    private static bool HasTable(SqliteConnection db, string name, SqliteTransaction? transaction = null) => db.ExecuteScalar<int>("SELECT count(*) FROM sqlite_master WHERE type='table' AND name=@name", new { name }, transaction) == 1;

    /// <summary>
    /// Derives three facts from the schema: how many of the four publishing tables exist, whether
    /// continuity_records exists, and whether agent_turns has a conversation_id column.
    /// </summary>
    private static void ValidateCapabilities(SqliteConnection db, int version)
    {
        int publishingTables = new[] { "publishing_settings", "publishing_settings_revisions", "publishing_fonts", "publishing_images" }.Count(name => HasTable(db, name));
        bool continuity = HasTable(db, "continuity_records");
        bool conversation = db.Query<string>("SELECT name FROM pragma_table_info('agent_turns')").Contains("conversation_id");
        // Version 6 is accepted in two shapes: publishing without continuity, or continuity
        // without publishing. For example, a version-6 database with all four publishing tables
        // and no continuity passes, and Upgrade then adds only continuity. A partial publishing
        // set, such as 2 of 4 tables, fails every case.
        bool valid = version switch
        {
            6 => !conversation && ((publishingTables == 4 && !continuity) || (publishingTables == 0 && continuity)),
            7 => continuity && conversation && publishingTables == 0,
            8 => continuity && conversation && publishingTables == 4,
            _ => false
        };
        if (!valid) throw new InvalidDataException("The library database schema is incomplete or unrecognized. Keep this folder and restore a compatible complete backup into a new folder; no records were changed.");
    }

    /// <summary>
    /// Called last in both Create and Upgrade, so user_version reaches 8 only in the same
    /// transaction as every earlier step.
    /// </summary>
    private static void MarkVersionEight(SqliteConnection db, SqliteTransaction transaction) => db.Execute("""
INSERT INTO schema_migrations VALUES(8,strftime('%Y-%m-%dT%H:%M:%fZ','now')); PRAGMA user_version=8;
""", transaction: transaction);

    /// <summary>
    /// Fonts and images are keyed by book plus name; file_name compares case-insensitively, so two
    /// fonts whose names differ only in letter case cannot coexist for one book.
    /// </summary>
    private static void AddPublishing(SqliteConnection db, SqliteTransaction transaction) => db.Execute("""
CREATE TABLE publishing_settings(book_id TEXT PRIMARY KEY REFERENCES books(id),format_version INTEGER NOT NULL,
    revision INTEGER NOT NULL CHECK(revision>0),payload TEXT NOT NULL);
CREATE TABLE publishing_settings_revisions(id TEXT PRIMARY KEY,book_id TEXT NOT NULL REFERENCES books(id),
    revision INTEGER NOT NULL,payload TEXT NOT NULL,created_at TEXT NOT NULL);
CREATE INDEX publishing_history_book ON publishing_settings_revisions(book_id,revision);
CREATE TABLE publishing_fonts(book_id TEXT NOT NULL REFERENCES books(id),file_name TEXT NOT NULL COLLATE NOCASE,
    format_version INTEGER NOT NULL,family TEXT NOT NULL,weight INTEGER NOT NULL,italic INTEGER NOT NULL,
    format TEXT NOT NULL,bytes BLOB NOT NULL,licence_text TEXT NOT NULL,source TEXT NOT NULL,
    PRIMARY KEY(book_id,file_name));
CREATE TABLE publishing_images(book_id TEXT NOT NULL REFERENCES books(id),path TEXT NOT NULL,
    format_version INTEGER NOT NULL,content_type TEXT NOT NULL,bytes BLOB NOT NULL,PRIMARY KEY(book_id,path));
""",transaction:transaction);
    /// <summary>
    /// Version-5 turns require both a book and a chapter; AddConversations later makes both
    /// optional.
    /// </summary>
    private static void AddAgents(SqliteConnection db,SqliteTransaction transaction)=>db.Execute("""
CREATE TABLE agent_turns(id TEXT PRIMARY KEY,book_id TEXT NOT NULL REFERENCES books(id),
    chapter_id TEXT NOT NULL REFERENCES chapters(id),payload TEXT NOT NULL,created_at TEXT NOT NULL);
CREATE INDEX agent_turn_book ON agent_turns(book_id,created_at,id);
INSERT INTO schema_migrations VALUES(5,strftime('%Y-%m-%dT%H:%M:%fZ','now')); PRAGMA user_version=5;
""",transaction:transaction);
    /// <summary>
    /// Records are keyed by kind plus id, so the same id may appear under different kinds; book_id
    /// may be null.
    /// </summary>
    private static void AddContinuity(SqliteConnection db,SqliteTransaction transaction)=>db.Execute("""
CREATE TABLE continuity_records(id TEXT NOT NULL,kind TEXT NOT NULL,series_id TEXT NOT NULL REFERENCES series(id),
    book_id TEXT REFERENCES books(id),payload TEXT NOT NULL,revision INTEGER NOT NULL,PRIMARY KEY(kind,id));
CREATE INDEX continuity_series ON continuity_records(series_id,kind,id);
CREATE INDEX continuity_book ON continuity_records(book_id,kind,id);
INSERT OR IGNORE INTO schema_migrations VALUES(6,strftime('%Y-%m-%dT%H:%M:%fZ','now')); PRAGMA user_version=6;
""",transaction:transaction);

    /// <summary>
    /// SQLite cannot drop NOT NULL from a column in place, so the table is renamed, recreated with
    /// nullable book_id and chapter_id plus conversation_id, and refilled; copied turns get a NULL
    /// conversation_id. The old index is dropped first and recreated on the new table.
    /// </summary>
    private static void AddConversations(SqliteConnection db,SqliteTransaction transaction)=>db.Execute("""
DROP INDEX agent_turn_book;
ALTER TABLE agent_turns RENAME TO agent_turns_old;
CREATE TABLE agent_turns(id TEXT PRIMARY KEY,book_id TEXT REFERENCES books(id),chapter_id TEXT REFERENCES chapters(id),
    payload TEXT NOT NULL,created_at TEXT NOT NULL,conversation_id TEXT);
INSERT INTO agent_turns(id,book_id,chapter_id,payload,created_at) SELECT id,book_id,chapter_id,payload,created_at FROM agent_turns_old;
DROP TABLE agent_turns_old;
CREATE INDEX agent_turn_book ON agent_turns(book_id,created_at,id);
CREATE INDEX agent_turn_conversation ON agent_turns(conversation_id,created_at DESC,id DESC);
INSERT INTO schema_migrations VALUES(7,strftime('%Y-%m-%dT%H:%M:%fZ','now')); PRAGMA user_version=7;
""",transaction:transaction);
}
