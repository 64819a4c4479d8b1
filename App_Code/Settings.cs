/*
 * Holds the DataCollector configuration as a DataSet named "Settings" with four typed tables:
 * General, Logins, Filters and Exclusions. The constructor creates each table once and adds it to
 * Tables, so the read-only properties and the DataSet's collection refer to the same objects. Each
 * table is a TypedTable whose columns come from parallel name and type arrays. Its GetRowType and
 * NewRowFromBuilder overrides make every row it creates an instance of its own row class. Those
 * row classes read and write their columns by name, with casts.
 */
using System;
using System.Collections;
using System.Data;

/// <summary>
/// Typed DataSet of the DataCollector configuration (datacollector.config).
/// </summary>
public class Settings : DataSet
{
    #region Private Fields Declaration
    private GeneralDataTable m_General;
    private LoginsDataTable m_Logins;
    private FiltersDataTable m_Filters;
    private ExclusionsDataTable m_Exclusions;
    #endregion Private Fields Declaration

    #region Constructors
    public Settings()
    {
        DataSetName = "Settings";
        m_General = new GeneralDataTable();
        m_Logins = new LoginsDataTable();
        m_Filters = new FiltersDataTable();
        m_Exclusions = new ExclusionsDataTable();
        // ReadXml and WriteXml work only on the tables in Tables. A table left unregistered here
        // would stay empty on load and be left out on save, while its property still returned it.
        Tables.Add(m_General);
        Tables.Add(m_Logins);
        Tables.Add(m_Filters);
        Tables.Add(m_Exclusions);
    }
    #endregion Constructors

    #region Public Properties
    public GeneralDataTable General
    {
        get { return m_General; }
    }

    public LoginsDataTable Logins
    {
        get { return m_Logins; }
    }

    public FiltersDataTable Filters
    {
        get { return m_Filters; }
    }

    public ExclusionsDataTable Exclusions
    {
        get { return m_Exclusions; }
    }
    #endregion Public Properties

    #region Tables
    /// <summary>
    /// Table whose rows are of the typed row class TRow.
    /// </summary>
    public abstract class TypedTable<TRow> : DataTable, IEnumerable where TRow : DataRow
    {
        /// <summary>
        /// The arrays are parallel: column i gets name columnNames[i] and type columnTypes[i]. The
        /// loop is driven by columnNames, so a shorter columnTypes throws IndexOutOfRangeException
        /// and extra types are ignored. A repeated name throws DuplicateNameException from
        /// Columns.Add.
        /// </summary>
        protected TypedTable(string tableName, string[] columnNames, Type[] columnTypes) : base(tableName)
        {
            for (int i = 0; i < columnNames.Length; i++)
            {
                Columns.Add(columnNames[i], columnTypes[i]);
            }
        }

        /// <summary>
        /// The cast holds because NewRowFromBuilder builds every row of the table as TRow. An index
        /// outside 0 to Rows.Count - 1 throws IndexOutOfRangeException.
        /// </summary>
        public TRow this[int index]
        {
            get { return (TRow)Rows[index]; }
        }

        /// <summary>
        /// Lets foreach run over the table itself, yielding rows in Rows order as object. A loop
        /// variable declared as TRow casts each one.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return Rows.GetEnumerator();
        }

        /// <summary>
        /// DataTable asks this for the row type it creates, and NewRowFromBuilder below must build
        /// instances of the same type. Together they make NewRow, Rows.Add with values, and loading
        /// from XML all produce TRow.
        /// </summary>
        protected override Type GetRowType()
        {
            return typeof(TRow);
        }

        /// <summary>
        /// TRow must have a public constructor taking a DataRowBuilder, as every row class below
        /// has. Without one, Activator.CreateInstance throws at run time, on the first row created,
        /// not at compile time.
        /// </summary>
        protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
        {
            return (TRow)Activator.CreateInstance(typeof(TRow), builder);
        }
    }

    /// <summary>
    /// The column names must match the strings the GeneralRow properties index by. If one differs,
    /// that property throws ArgumentException for a missing column. Types line up by position: the
    /// reload times are int, PicturePath is string and the rest are bool.
    /// </summary>
    public class GeneralDataTable : TypedTable<GeneralRow>
    {
        public GeneralDataTable() : base("General",
            new string[] { "PBXPhonebookReloadTime", "PicturePath", "LoadPictures", "PicturesReloadTime", "UseFiltersForPBXPhonebook", "UseFiltersForCallerLists", "UseFiltersForRedialLists", "UseExclusions" },
            new Type[] { typeof(int), typeof(string), typeof(bool), typeof(int), typeof(bool), typeof(bool), typeof(bool), typeof(bool) })
        { }
    }

    public class LoginsDataTable : TypedTable<LoginsRow>
    {
        public LoginsDataTable() : base("Logins",
            new string[] { "Name", "Username", "Password", "ServerAddress", "MemNumber", "LoadPBXPhonebook" },
            new Type[] { typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(bool) })
        { }
    }

    public class FiltersDataTable : TypedTable<FiltersRow>
    {
        /// <summary>
        /// Filters and Exclusions have the same single string column, Value, but stay separate
        /// tables with their own row classes. So a FiltersRow can't be added to the Exclusions
        /// table by mistake.
        /// </summary>
        public FiltersDataTable() : base("Filters", new string[] { "Value" }, new Type[] { typeof(string) })
        { }
    }

    public class ExclusionsDataTable : TypedTable<ExclusionsRow>
    {
        public ExclusionsDataTable() : base("Exclusions", new string[] { "Value" }, new Type[] { typeof(string) })
        { }
    }
    #endregion Tables

    #region Rows
    public class GeneralRow : DataRow
    {
        /// <summary>
        /// DataRowBuilder can't be created by user code, so rows of this class come from the
        /// General table's NewRow, which reaches this constructor through NewRowFromBuilder.
        /// </summary>
        public GeneralRow(DataRowBuilder builder) : base(builder)
        { }

        public int PBXPhonebookReloadTime
        {
            // The getter casts the stored object directly. A column holding DBNull, because it was
            // never set or was left out of loaded data, throws InvalidCastException here. Every
            // getter in the row classes below behaves the same way.
            get { return (int)this["PBXPhonebookReloadTime"]; }
            set { this["PBXPhonebookReloadTime"] = value; }
        }

        public string PicturePath
        {
            get { return (string)this["PicturePath"]; }
            set { this["PicturePath"] = value; }
        }

        public bool LoadPictures
        {
            get { return (bool)this["LoadPictures"]; }
            set { this["LoadPictures"] = value; }
        }

        public int PicturesReloadTime
        {
            get { return (int)this["PicturesReloadTime"]; }
            set { this["PicturesReloadTime"] = value; }
        }

        public bool UseFiltersForPBXPhonebook
        {
            get { return (bool)this["UseFiltersForPBXPhonebook"]; }
            set { this["UseFiltersForPBXPhonebook"] = value; }
        }

        public bool UseFiltersForCallerLists
        {
            get { return (bool)this["UseFiltersForCallerLists"]; }
            set { this["UseFiltersForCallerLists"] = value; }
        }

        public bool UseFiltersForRedialLists
        {
            get { return (bool)this["UseFiltersForRedialLists"]; }
            set { this["UseFiltersForRedialLists"] = value; }
        }

        public bool UseExclusions
        {
            get { return (bool)this["UseExclusions"]; }
            set { this["UseExclusions"] = value; }
        }
    }

    public class LoginsRow : DataRow
    {
        /// <summary>
        /// One row per account. All columns are strings except LoadPBXPhonebook, and the properties
        /// below index them by the names given in LoginsDataTable.
        /// </summary>
        public LoginsRow(DataRowBuilder builder) : base(builder)
        { }

        public string Name
        {
            get { return (string)this["Name"]; }
            set { this["Name"] = value; }
        }

        public string Username
        {
            get { return (string)this["Username"]; }
            set { this["Username"] = value; }
        }

        public string Password
        {
            get { return (string)this["Password"]; }
            set { this["Password"] = value; }
        }

        public string ServerAddress
        {
            get { return (string)this["ServerAddress"]; }
            set { this["ServerAddress"] = value; }
        }

        public string MemNumber
        {
            get { return (string)this["MemNumber"]; }
            set { this["MemNumber"] = value; }
        }

        public bool LoadPBXPhonebook
        {
            get { return (bool)this["LoadPBXPhonebook"]; }
            set { this["LoadPBXPhonebook"] = value; }
        }
    }

    public class FiltersRow : DataRow
    {
        public FiltersRow(DataRowBuilder builder) : base(builder)
        { }

        public string Value
        {
            get { return (string)this["Value"]; }
            set { this["Value"] = value; }
        }
    }

    public class ExclusionsRow : DataRow
    {
        public ExclusionsRow(DataRowBuilder builder) : base(builder)
        { }

        public string Value
        {
            get { return (string)this["Value"]; }
            set { this["Value"] = value; }
        }
    }
    #endregion Rows
}
