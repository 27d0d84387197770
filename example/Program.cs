/*
 * Deletes any old shop.db in the current folder, opens it through DBSS with paired option names
 * and values, then creates a table, inserts two rows, updates one, sums the prices, exports the
 * rows to items.xml, deletes a row, and finally sends invalid SQL to show AppError. Each call's
 * boolean result is printed, while row counts and read values come back through the ref variables.
 */
using System;
using System.IO;
using Calrifen;

// A caller of DBSS: opens shop.db in the current folder and prints what each call returns.
class Program
{
    static void Main()
    {
        string path = Path.Combine(Directory.GetCurrentDirectory(), "shop.db");
        // File.Delete does nothing when the file is absent, so the first run works, and later runs
        // start empty instead of failing on create table.
        File.Delete(path);
        DBSS db = new DBSS(new[] { "Data Source", "Version" }, new[] { path, "3" });
        int rows = 0;
        string value = "";

        Console.WriteLine("create table: " + db.NoQuery("create table items (name text, price real);", ref rows));
        Console.WriteLine("insert: " + db.Insert("items", new[] { "name", "price" }, new[] { "apple", "1.5" }));
        Console.WriteLine("insert: " + db.Insert("items", new[] { "name", "price" }, new[] { "fig", "2" }));
        Console.WriteLine("update: " + db.UpdateGetAffected("items", new[] { "price" }, new[] { "1.75" }, "name = 'apple'", ref rows) + ", rows: " + rows);
        Console.WriteLine("get value: " + db.GetValue("select sum(price) from items;", ref value) + ", sum: " + value);
        // Per the tests, this element name applies only to the next GetSets call.
        db.SetStmtTable("item");
        Console.WriteLine("items.xml: " + db.GetSets("select * from items;", "items.xml"));
        Console.WriteLine("delete: " + db.Delete("items", "name = 'fig'"));
        if (!db.NoQuery("select from nowhere;", ref rows))
            Console.WriteLine("bad sql: " + db.AppError());
    }
}
