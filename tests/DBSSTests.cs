/*
 * xUnit tests that drive DBSS against database files in a per-test temporary folder, checking
 * return values, ref outputs, table contents and the text appended to LogDB.txt in the current
 * folder. xUnit builds a new instance for each test, so the constructor creates the folder and
 * Dispose deletes it with everything inside. logStart records the log length at construction, so
 * Log returns only what this test added. Open and Items give each test a fresh connection and a
 * three-row items table.
 */
using System;
using System.IO;
using Calrifen;
using Xunit;

public class DBSSTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits without dashes, so no two instances share a folder.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "dbss-" + Guid.NewGuid().ToString("N"));
    int rows;
    string value = "";
    /// <summary>
    /// Field initializers run before the constructor, and a missing log counts as length 0.
    /// </summary>
    readonly int logStart = File.Exists("LogDB.txt") ? File.ReadAllText("LogDB.txt").Length : 0;

    public DBSSTests() { Directory.CreateDirectory(dir); }

    public void Dispose() { Directory.Delete(dir, true); }

    DBSS Open(string file = "t.db")
    {
        // Both arrays hold three entries, so the option names and values stay the same size even
        // with the empty name paired with "skipped".
        return new DBSS(new[] { "Data Source", "", "Version" }, new[] { Path.Combine(dir, file), "skipped", "3" });
    }

    DBSS Items()
    {
        DBSS db = Open();
        // Rows are apple 1, fig 2 and plum 3; the counts and sums asserted in later tests follow
        // from these.
        Assert.True(db.NoQuery("create table items (name text, price int);", ref rows));
        Assert.True(db.NoQuery("insert into items values ('apple', 1), ('fig', 2), ('plum', 3);", ref rows));
        return db;
    }

    // what this test wrote to LogDB.txt in the current folder
    string Log() { return File.ReadAllText("LogDB.txt").Substring(logStart); }

    [Fact]
    public void FolderAndFile_OpensThatFile_FromAnotherCurrentFolder()
    {
        Directory.CreateDirectory(Path.Combine(dir, "shopdir"));
        Open(Path.Combine("shopdir", "shop.db")).NoQuery("create table items (name text); insert into items values ('fig');", ref rows);
        string cwd = Directory.GetCurrentDirectory();
        // The current folder is process-wide, and the relative LogDB.txt path depends on it, so
        // finally always restores it.
        Directory.SetCurrentDirectory(dir);
        try
        {
            Assert.True(new DBSS(Path.Combine(dir, "shopdir"), "shop.db").GetValue("select name from items;", ref value));
            Assert.Equal("fig", value);
        }
        finally { Directory.SetCurrentDirectory(cwd); }
    }

    [Fact]
    public void FolderAndFile_MissingFile_IsLoggedAndCallsFail()
    {
        DBSS db = new DBSS(dir, "missing.db");
        Assert.Contains("missing.db could not be found!", Log());
        Assert.False(db.NoQuery("create table x (a int);", ref rows));
    }

    [Fact]
    public void Options_OfDifferentSizes_GiveAppError()
    {
        // Two names against one value triggers the size check, which the log records as "Where:
        // DB-Constructor2".
        DBSS db = new DBSS(new[] { "Data Source", "Version" }, new[] { Path.Combine(dir, "t.db") });
        Assert.Equal("Parameters Array field and value of different sizes", db.AppError());
        Assert.Contains("Where: DB-Constructor2", Log());
    }

    [Fact]
    public void NoQuery_CountsRows_AndBadSqlGivesAppError()
    {
        DBSS db = Items();
        // Only fig (2) and plum (3) have a price above 1, so rows becomes 2.
        Assert.True(db.NoQuery("update items set price = 0 where price > 1;", ref rows));
        Assert.Equal(2, rows);
        Assert.False(db.NoQuery("select from nowhere;", ref rows));
        Assert.Contains("syntax error", db.AppError());
        Assert.Contains("select from nowhere;", Log());
    }

    [Fact]
    public void GetValue_ReadsOneValue()
    {
        Assert.True(Items().GetValue("select sum(price) from items;", ref value));
        // 1 + 2 + 3 = 6, returned as text.
        Assert.Equal("6", value);
    }

    [Fact]
    public void GetSets_WritesRowsUnderTheNameForOneCall_AndReplacesTheFile()
    {
        DBSS db = Items();
        string file = Path.Combine(dir, "items.xml");
        File.WriteAllText(file, "old");
        db.SetStmtTable("item");
        Assert.True(db.GetSets("select * from items;", file));
        string xml = File.ReadAllText(file);
        // Splitting on "<item>" gives one more piece than there are occurrences, so Length - 1
        // counts the three rows.
        Assert.Equal(3, xml.Split(new[] { "<item>" }, StringSplitOptions.None).Length - 1);
        Assert.DoesNotContain("old", xml);
        Assert.True(db.GetSets("select * from items;", file));
        // This second call has no SetStmtTable before it, so no item elements appear, which shows
        // the name lasted one call.
        Assert.DoesNotContain("<item>", File.ReadAllText(file));
    }

    [Fact]
    public void Insert_QuotesValues_SkipsEmptyFields_AndChecksSizes()
    {
        DBSS db = Items();
        // The apostrophe in o'hara checks quoting, and the three names still match the three
        // values, so the size check passes.
        Assert.True(db.Insert("items", new[] { "name", "", "price" }, new[] { "o'hara", "x", "7" }));
        Assert.True(db.GetValue("select name from items where price = 7;", ref value));
        Assert.Equal("o'hara", value);
        Assert.False(db.Insert("items", new[] { "name", "price" }, new[] { "kiwi" }));
        Assert.Equal("Parameters Array field and value of different sizes", db.AppError());
    }

    [Fact]
    public void Update_AndUpdateGetAffected_ChangeRecords_AndCheckSizes()
    {
        DBSS db = Items();
        Assert.True(db.Update("items", new[] { "price" }, new[] { "9" }, "name = 'fig'"));
        // Fig now costs 9, so apple (1) and plum (3) are renamed pear: 2 rows, and the count below
        // is 2 pears plus fig = 3.
        Assert.True(db.UpdateGetAffected("items", new[] { "name" }, new[] { "pear" }, "price < 9", ref rows));
        Assert.Equal(2, rows);
        Assert.True(db.GetValue("select count(*) from items where name = 'pear' or price = 9;", ref value));
        Assert.Equal("3", value);
        Assert.False(db.Update("items", new[] { "price" }, new string[0], "1 = 1"));
        Assert.Equal("Parameters Array field and value of different sizes", db.AppError());
        // A fresh DBSS means an error message left by the Update call above cannot be what the
        // next assertion sees.
        db = Open();
        Assert.False(db.UpdateGetAffected("items", new string[0], new[] { "x" }, "1 = 1", ref rows));
        Assert.Equal("Parameters Array field and value of different sizes", db.AppError());
    }

    [Fact]
    public void Delete_ClearTable_ClearDB_RemoveRows()
    {
        DBSS db = Items();
        Assert.True(db.NoQuery("create table other (a int); insert into other values (1);", ref rows));
        Assert.True(db.Delete("items", "name = 'fig'"));
        Assert.True(db.GetValue("select count(*) from items;", ref value));
        Assert.Equal("2", value);
        Assert.True(db.ClearTable("items"));
        Assert.True(db.GetValue("select count(*) from items;", ref value));
        Assert.Equal("0", value);
        // The count query on other still succeeds after ClearDB, so the table remains and only its
        // rows are gone.
        Assert.True(db.ClearDB());
        Assert.True(db.GetValue("select count(*) from other;", ref value));
        Assert.Equal("0", value);
    }

    [Fact]
    public void CompactDB_ShrinksTheFileAfterALargeDelete()
    {
        DBSS db = Items();
        // The recursive query yields 2000 rows, each with 1000 hex characters and price 0, and
        // deleting them leaves free space for CompactDB to reclaim.
        Assert.True(db.NoQuery("insert into items select hex(randomblob(500)), 0 from (with recursive n(i) as (select 1 union all select i + 1 from n where i < 2000) select i from n);", ref rows));
        Assert.True(db.Delete("items", "price = 0"));
        long before = new FileInfo(Path.Combine(dir, "t.db")).Length;
        Assert.True(db.CompactDB());
        Assert.True(new FileInfo(Path.Combine(dir, "t.db")).Length < before);
    }

    [Fact]
    public void SetStmtProtok_LogsEachStatement()
    {
        DBSS db = Items();
        Assert.True(db.SetStmtProtok(true));
        Assert.True(db.Delete("items", "name = 'fig'"));
        string log = Log();
        // The location label ends its line, and the SQL text follows as a separate entry.
        Assert.Contains("Where: DB-Delete" + Environment.NewLine, log);
        Assert.Contains("sql: delete from items where name = 'fig';", log);
    }
}
