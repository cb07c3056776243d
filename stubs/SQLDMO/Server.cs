// Stand-in for SQL-DMO (SQLDMO): the server, its databases, tables, columns, keys, triggers, indexes and files,
// written from the calls in src/. Objects are views on the stand-in server's state (sp_stub_state).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SQLDMO;

public enum SQLDMO_COMP_LEVEL_TYPE { SQLDMOCompLvl_80 = 80 }
public enum SQLDMO_EXEC_TYPE { SQLDMOExec_Default = 0 }
public enum SQLDMO_GROWTH_TYPE { SQLDMOGrowth_Percent = 1 }
public enum SQLDMO_FREQUENCY_TYPE { SQLDMOFreq_OneTime = 1, SQLDMOFreq_Daily = 4 }
public enum SQLDMO_FREQSUB_TYPE { SQLDMOFreqSub_Minute = 4 }
public enum SQLDMO_JOBSTEPACTION_TYPE
{
    SQLDMOJobStepAction_QuitWithSuccess = 1, SQLDMOJobStepAction_QuitWithFailure = 2,
    SQLDMOJobStepAction_GotoNextStep = 3, SQLDMOJobStepAction_GotoStep = 4
}
public enum SQLDMO_PREARTICLE_TYPE { SQLDMOPreArt_DropObject = 1 }
public enum SQLDMO_PUBATTRIB_TYPE { SQLDMOPubAttrib_AllowPush = 1 }
public enum SQLDMO_REPLSECURITY_TYPE { SQLDMOReplSec_Normal = 0 }
[Flags]
public enum SQLDMO_CREATIONSCRIPT_TYPE
{
    SQLDMOCreationScript_PrimaryObject = 1, SQLDMOCreationScript_ClusteredIndexes = 2,
    SQLDMOCreationScript_NonClusteredIndexes = 4, SQLDMOCreationScript_CustomProcs = 8,
    SQLDMOCreationScript_CheckConstraints = 16, SQLDMOCreationScript_Defaults = 32,
    SQLDMOCreationScript_ForeignKeys = 64, SQLDMOCreationScript_PrimaryKey = 128,
    SQLDMOCreationScript_UniqueKeys = 256, SQLDMOCreationScript_PKUKAsConstraints = 512,
    SQLDMOCreationScript_UDDTsToBaseTypes = 1024
}

public class SQLServer
{
    internal Session s;

    /// <summary>
    /// This stub has no LoginSecure option: the session always uses SQL Server authentication and
    /// starts in master, whereas SQL-DMO uses Windows authentication when LoginSecure is set before
    /// Connect.
    /// </summary>
    public void Connect(string name, string login, string password) => s = new Session(name, login, password, false, "master");

    public void DisConnect()
    {
        s?.Close();
        s = null;
    }

    public string Name => s.Instance;
    public Databases Databases => new(new Node(s, "Databases"));
    public Replication Replication => new(s);
    public JobServer JobServer => new(s);

    /// <summary>
    /// The execution type and length are not passed on here, while SQL-DMO uses the type for
    /// options such as continuing after an error or only parsing the batch.
    /// </summary>
    public void ExecuteImmediate(string command, SQLDMO_EXEC_TYPE type, int length) => s.Execute(command, null);

    /// <summary>
    /// Returns no result sets here, only the joined messages; SQL-DMO returns a QueryResults object
    /// as well.
    /// </summary>
    public void ExecuteWithResultsAndMessages(string command, SQLDMO_EXEC_TYPE type, out string messages)
    {
        var m = new List<string>();
        s.Execute(command, m);
        messages = string.Join(Environment.NewLine, m);
    }
}

public class Databases
{
    internal Node n;
    internal Databases(Node n) { this.n = n; }
    public Database Item(string name, string owner) => new(n.Item(name));
    public void Add(Database db) => n.Add(db.n, db.Name);
}

public class Database
{
    internal Node n;
    internal Database(Node n) { this.n = n; }
    public string Name { get => n.G<string>(); set => n.P(value); }
    public SQLDMO_COMP_LEVEL_TYPE CompatibilityLevel { get => n.G<SQLDMO_COMP_LEVEL_TYPE>(); set => n.P(value); }
    public Tables Tables => new(n.S());
    public FileGroups FileGroups => new(n);
    public TransactionLog TransactionLog => new(n);
}

public class DatabaseClass : Database
{
    public DatabaseClass() : base(Node.New("Name", null, "CompatibilityLevel", 80, "EnableMergePublishing", false,
        "DBFiles", new JArray(), "LogFiles", new JArray(), "Users", new JObject(), "Procedures", new JObject(),
        "Tables", new JObject(), "MergePublications", new JObject())) { }
}

// The state keeps the data files of the only file group, PRIMARY, in the database's DBFiles.
public class FileGroups
{
    internal Node n;
    internal FileGroups(Node n) { this.n = n; }

    public FileGroup Item(string name)
    {
        if (!string.Equals(name, "PRIMARY", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("File group '" + name + "' was not found.");
        }
        return new FileGroup(n);
    }
}

public class FileGroup
{
    internal Node n;
    internal FileGroup(Node n) { this.n = n; }
    public DBFiles DBFiles => new(n.S());
}

public class FileGroupClass : FileGroup
{
    public FileGroupClass() : base(Node.New("DBFiles", new JArray())) { }
}

public class DBFiles
{
    internal Node n;
    internal DBFiles(Node n) { this.n = n; }
    public void Add(DBFile f) => n.Append(f.n);
}

public class LogFile
{
    internal Node n;
    internal LogFile(Node n) { this.n = n; }
    public string Name { get => n.G<string>(); set => n.P(value); }
    public string PhysicalName { get => n.G<string>(); set => n.P(value); }
    public int Size { get => n.G<int>(); set => n.P(value); }
    public SQLDMO_GROWTH_TYPE FileGrowthType { get => n.G<SQLDMO_GROWTH_TYPE>(); set => n.P(value); }
    public int FileGrowth { get => n.G<int>(); set => n.P(value); }
}

public class LogFileClass : LogFile
{
    public LogFileClass() : base(Node.New("Name", null, "PhysicalName", null, "Size", 1, "FileGrowthType", 1, "FileGrowth", 10)) { }
}

public class DBFile
{
    internal Node n;
    internal DBFile(Node n) { this.n = n; }
    public string Name { get => n.G<string>(); set => n.P(value); }
    public string PhysicalName { get => n.G<string>(); set => n.P(value); }
    public int Size { get => n.G<int>(); set => n.P(value); }
    public SQLDMO_GROWTH_TYPE FileGrowthType { get => n.G<SQLDMO_GROWTH_TYPE>(); set => n.P(value); }
    public int FileGrowth { get => n.G<int>(); set => n.P(value); }
    public bool PrimaryFile { get => n.G<bool>(); set => n.P(value); }
}

public class DBFileClass : DBFile
{
    public DBFileClass() : base(Node.New("Name", null, "PhysicalName", null, "Size", 1, "FileGrowthType", 1, "FileGrowth", 10,
        "PrimaryFile", false)) { }
}

public class TransactionLog
{
    internal Node n;
    internal TransactionLog(Node n) { this.n = n; }
    public LogFiles LogFiles => new(n.S());
}

public class LogFiles
{
    internal Node n;
    internal LogFiles(Node n) { this.n = n; }
    public void Add(LogFile f) => n.Append(f.n);
}

public class Tables : IEnumerable
{
    internal Node n;
    internal Tables(Node n) { this.n = n; }
    /// <summary>
    /// The owner argument is ignored and the lookup uses the name alone, while SQL-DMO uses the
    /// owner to tell apart objects of the same name; Databases.Item and Triggers.Item ignore it in
    /// the same way.
    /// </summary>
    public Table Item(string name, string owner) => new(n.Item(name));
    public void Add(Table t) => n.Add(t.n, t.Name);
    public IEnumerator GetEnumerator() => n.Each().Select(x => new Table(x)).GetEnumerator();
}

public class Table
{
    internal Node n;
    internal Table(Node n) { this.n = n; }
    public string Name { get => n.G<string>(); set => n.P(value); }
    public Columns Columns => new(n.S());
    public Keys Keys => new(n.S());
    public Triggers Triggers => new(n.S());
    public Indexes Indexes => new(n.S());
}

public class TableClass : Table
{
    public TableClass() : base(Node.New("Name", null, "Owner", "dbo", "Columns", new JObject(), "Keys", new JObject(),
        "Indexes", new JObject(), "Triggers", new JObject(), "Rows", new JArray())) { }
}

public class Columns : IEnumerable
{
    internal Node n;
    internal Columns(Node n) { this.n = n; }
    public Column Item(string name) => new(n.Item(name));
    public void Add(Column c) => n.Add(c.n, c.Name);
    public IEnumerator GetEnumerator() => n.Each().Select(x => new Column(x)).GetEnumerator();
}

public class Column
{
    internal Node n;
    internal Column(Node n) { this.n = n; }

    public Column() : this(Node.New("Name", null, "Datatype", "int", "Length", 4, "NumericPrecision", 0, "NumericScale", 0,
        "Identity", false, "IdentitySeed", 0, "IdentityIncrement", 0, "AllowNulls", true, "IsRowGuidCol", false,
        "DRIDefault", new JObject { ["Name"] = null, ["Text"] = null })) { }

    public string Name { get => n.G<string>(); set => n.P(value); }
    public string Datatype { get => n.G<string>(); set => n.P(value); }
    public int Length { get => n.G<int>(); set => n.P(value); }
    public int NumericPrecision { get => n.G<int>(); set => n.P(value); }
    public int NumericScale { get => n.G<int>(); set => n.P(value); }
    public bool Identity { get => n.G<bool>(); set => n.P(value); }
    public int IdentitySeed { get => n.G<int>(); set => n.P(value); }
    public int IdentityIncrement { get => n.G<int>(); set => n.P(value); }
    public bool AllowNulls { get => n.G<bool>(); set => n.P(value); }
    public bool IsRowGuidCol { get => n.G<bool>(); set => n.P(value); }
    public DRIDefault DRIDefault => new(n.S());
}

public class DRIDefault
{
    internal Node n;
    internal DRIDefault(Node n) { this.n = n; }
    public string Name { get => n.G<string>(); set => n.P(value); }
    public string Text { get => n.G<string>(); set => n.P(value); }
}

public class Keys : IEnumerable
{
    internal Node n;
    internal Keys(Node n) { this.n = n; }
    public void Add(Key k) => n.Add(k.n, k.Name);
    public IEnumerator GetEnumerator() => n.Each().Select(x => new Key(x)).GetEnumerator();
}

// Type: 1 primary, 2 unique, 3 foreign (as in the state tree).
public class Key
{
    internal Node n;
    internal Key(Node n) { this.n = n; }
    public string Name { get => n.G<string>(); set => n.P(value); }
    public int Type { get => n.G<int>(); set => n.P(value); }
    public bool Clustered { get => n.G<bool>(); set => n.P(value); }
    public KeyColumns KeyColumns => new(n.S());
}

public class KeyClass : Key
{
    public KeyClass() : base(Node.New("Name", null, "Type", 1, "Clustered", false, "KeyColumns", new JArray(),
        "ReferencedTable", null, "ReferencedColumns", new JArray())) { }
}

// A 1-based list of column names.
public class KeyColumns
{
    internal Node n;
    internal KeyColumns(Node n) { this.n = n; }
    public int Count => n.Count;
    public string Item(int index) => (string)n.Get(index - 1);

    public void Add(string column)
    {
        var a = (JArray)n.Get().DeepClone();
        a.Add(column);
        n.Set(new object[0], a);
    }
}

public class Triggers
{
    internal Node n;
    internal Triggers(Node n) { this.n = n; }
    public Trigger Item(string name, string owner) => new(n.Item(name));
    public void Add(Trigger t) => n.Add(t.n, t.Name);
}

public class Trigger
{
    internal Node n;
    internal Trigger(Node n) { this.n = n; }
    public string Name { get => n.G<string>(); set => n.P(value); }
    public string Text { get => n.G<string>(); set => n.P(value); }
    public void Remove() => n.Remove();
}

public class TriggerClass : Trigger
{
    public TriggerClass() : base(Node.New("Name", null, "Owner", "dbo", "Text", null)) { }
}

public class Indexes : IEnumerable
{
    internal Node n;
    internal Indexes(Node n) { this.n = n; }
    public IEnumerator GetEnumerator() => n.Each().Select(x => new Index2(x)).GetEnumerator();
}

public class Index2
{
    internal Node n;
    internal Index2(Node n) { this.n = n; }
    public string Name => n.G<string>();
    public void Remove() => n.Remove();
}
