// STAND-IN for the Access database engine (ACE OLE DB provider) on machines without it (Linux/Mono).
// Compiled in only where the host is not Windows (see src/Calnevex.csproj); on Windows the real
// System.Data.OleDb and ACE are used. It declares only the System.Data.OleDb types and members
// that CALNEVEX calls. An Access base (.accdb) is a SQLite file here (BaseAccess.cs); an Excel
// workbook opened with "Extended Properties=Excel ..." is read, read-only, through ExcelDataReader
// (LibroExcel.cs).
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public enum OleDbType { Integer = 3, Double = 5, Date = 7, VarWChar = 202, LongVarWChar = 203 }

    public static class OleDbSchemaGuid
    {
        public static readonly Guid Tables = new Guid("c8b52229-5cf3-11ce-ade5-00aa0044773d");
    }

    public sealed class OleDbException : DbException
    {
        public OleDbException(string mensaje, Exception interna = null) : base(mensaje, interna) { }
    }

    public sealed class OleDbConnection : IDisposable
    {
        internal SqliteConnection Sqlite;        // Access base
        internal LibroExcel Libro;               // Excel workbook
        internal bool Exclusivo;
        internal OleDbTransaction Pendiente;

        public OleDbConnection(string connectionString) { ConnectionString = connectionString; }

        public string ConnectionString { get; private set; }
        public ConnectionState State { get; private set; }

        string Valor(string clave)
        {
            var b = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
            object v;
            return b.TryGetValue(clave, out v) ? Convert.ToString(v) : "";
        }

        public void Open()
        {
            if (State == ConnectionState.Open)
                throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
            string ruta = Valor("Data Source");
            string ext = Valor("Extended Properties");
            if (ext.IndexOf("Excel", StringComparison.OrdinalIgnoreCase) >= 0)
                Libro = LibroExcel.Abrir(ruta);
            else
            {
                Sqlite = BaseAccess.Abrir(ruta, Valor("Jet OLEDB:Database Password"));
                Exclusivo = Valor("Mode").IndexOf("Exclusive", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            State = ConnectionState.Open;
        }

        public void Close()
        {
            if (Pendiente != null) Pendiente.Dispose();
            if (Sqlite != null) { Sqlite.Close(); Sqlite.Dispose(); Sqlite = null; }
            Libro = null;
            State = ConnectionState.Closed;
        }

        public void Dispose() { Close(); }

        public OleDbTransaction BeginTransaction()
        {
            if (State != ConnectionState.Open)
                throw new InvalidOperationException("BeginTransaction requires an open and available Connection. The connection's current state is closed.");
            if (Pendiente != null)
                throw new InvalidOperationException("OleDbConnection does not support parallel transactions.");
            if (Sqlite == null) throw new OleDbException("Operation must use an updateable query.");
            Pendiente = new OleDbTransaction(this, Sqlite.BeginTransaction());
            return Pendiente;
        }

        /// <summary>Only OleDbSchemaGuid.Tables of a workbook (the sheet list), the only use in
        /// CALNEVEX: TABLE_CATALOG, TABLE_SCHEMA, TABLE_NAME, TABLE_TYPE.</summary>
        public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
        {
            if (State != ConnectionState.Open)
                throw new InvalidOperationException("GetOleDbSchemaTable requires an open and available Connection. The connection's current state is closed.");
            // The restrictions argument is ignored here, and only four columns are built. The
            // provider filters rows by restrictions such as TABLE_TYPE and returns more columns in
            // its Tables rowset, for example TABLE_GUID, DESCRIPTION and DATE_CREATED.
            if (schema != OleDbSchemaGuid.Tables || Libro == null) throw new NotSupportedException("This stand-in lists only the sheets of a workbook.");
            var dt = new DataTable("Tables");
            foreach (var c in new[] { "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "TABLE_TYPE" }) dt.Columns.Add(c, typeof(string));
            foreach (var f in Libro.Tablas()) dt.Rows.Add(DBNull.Value, DBNull.Value, f, "TABLE");
            return dt;
        }
    }

    public sealed class OleDbTransaction : IDisposable
    {
        internal SqliteTransaction Sqlite;
        bool terminada;
        public OleDbConnection Connection { get; private set; }

        internal OleDbTransaction(OleDbConnection cn, SqliteTransaction tr) { Connection = cn; Sqlite = tr; }

        public void Commit() { Terminar(); Sqlite.Commit(); }
        public void Rollback() { Terminar(); Sqlite.Rollback(); }
        void Terminar()
        {
            if (terminada) throw new InvalidOperationException("This OleDbTransaction has completed; it is no longer usable.");
            terminada = true;
            Connection.Pendiente = null;
        }
        /// <summary>A transaction neither committed nor rolled back is rolled back.</summary>
        public void Dispose()
        {
            if (!terminada) { try { Rollback(); } catch (SqliteException) { } }
            Sqlite.Dispose();
        }
    }

    public sealed class OleDbParameter
    {
        public OleDbParameter(string name, OleDbType dataType) { ParameterName = name; OleDbType = dataType; }
        public string ParameterName { get; private set; }
        public OleDbType OleDbType { get; private set; }
        public object Value { get; set; }

        /// <summary>The value as the provider passes it on for the declared type.</summary>
        internal object Convertido()
        {
            if (Value == null) throw new OleDbException("Parameter " + ParameterName + " has no default value.");
            if (Value is DBNull) return Value;
            switch (OleDbType)
            {
                case OleDbType.Integer: return Convert.ToInt32(Value, CultureInfo.CurrentCulture);
                case OleDbType.Double: return Convert.ToDouble(Value, CultureInfo.CurrentCulture);
                case OleDbType.Date: return Convert.ToDateTime(Value, CultureInfo.CurrentCulture);
                default: return Convert.ToString(Value, CultureInfo.CurrentCulture);
            }
        }
    }

    public sealed class OleDbParameterCollection
    {
        readonly List<OleDbParameter> lista = new List<OleDbParameter>();
        public int Count { get { return lista.Count; } }
        public OleDbParameter this[int i] { get { return lista[i]; } }
        public OleDbParameter Add(string name, OleDbType dataType) { var p = new OleDbParameter(name, dataType); lista.Add(p); return p; }
    }

    public sealed class OleDbCommand : IDisposable
    {
        public OleDbCommand(string cmdText, OleDbConnection connection) { CommandText = cmdText; Connection = connection; Parameters = new OleDbParameterCollection(); }
        public OleDbCommand(string cmdText, OleDbConnection connection, OleDbTransaction transaction) : this(cmdText, connection) { Transaction = transaction; }

        public string CommandText { get; private set; }
        public OleDbConnection Connection { get; private set; }
        public OleDbTransaction Transaction { get; private set; }
        public OleDbParameterCollection Parameters { get; private set; }

        void Comprobar(string metodo)
        {
            if (Connection == null) throw new InvalidOperationException(metodo + ": Connection property has not been initialized.");
            if (Connection.State != ConnectionState.Open)
                throw new InvalidOperationException(metodo + " requires an open and available Connection. The connection's current state is closed.");
            if (Connection.Pendiente != null && Transaction != Connection.Pendiente)
                throw new InvalidOperationException(metodo + " requires the command to have a transaction when the connection assigned to the command is in a pending local transaction.  The Transaction property of the command has not been initialized.");
        }

        /// <summary>The SQLite command for this Access SQL, or null when the stand-in did the work
        /// itself (ALTER DATABASE PASSWORD).</summary>
        SqliteCommand Preparar(string metodo)
        {
            Comprobar(metodo);
            // Every command on a workbook fails here, so ExecuteNonQuery can never write to a
            // sheet. ACE also accepts INSERT and UPDATE on sheets when the workbook is not opened
            // read-only.
            if (Connection.Libro != null) throw new OleDbException("Operation must use an updateable query.");
            int n;
            string sql = BaseAccess.Traducir(Connection, CommandText ?? "", out n);
            if (sql == null) return null;
            if (n > Parameters.Count) throw new OleDbException("No value given for one or more required parameters.");
            var c = Connection.Sqlite.CreateCommand();
            c.CommandText = sql;
            if (Transaction != null) c.Transaction = Transaction.Sqlite;
            // Only the first n parameters, counted by the translator, are bound. Their
            // ParameterName is never used, as with OleDb's positional ? markers.
            for (int i = 0; i < n; i++) c.Parameters.Add(new SqliteParameter("@p" + i, Parameters[i].Convertido()));
            return c;
        }

        public int ExecuteNonQuery()
        {
            using (var c = Preparar("ExecuteNonQuery"))
            {
                if (c == null) return 0;
                try { return c.ExecuteNonQuery(); }
                catch (SqliteException ex) { throw new OleDbException(ex.Message, ex); }
            }
        }

        public OleDbDataReader ExecuteReader()
        {
            if (Connection != null && Connection.Libro != null)
            {
                Comprobar("ExecuteReader");
                // The command's Parameters are not passed to a workbook query here, whereas the
                // provider binds them for Excel SQL as for any other source.
                return new OleDbDataReader(Connection.Libro.Consultar(CommandText ?? "").CreateDataReader(), null);
            }
            var c = Preparar("ExecuteReader");
            try { return new OleDbDataReader(c.ExecuteReader(), c); }
            catch (SqliteException ex) { c.Dispose(); throw new OleDbException(ex.Message, ex); }
        }

        public object ExecuteScalar()
        {
            using (var rd = ExecuteReader())
                return rd.Read() ? rd.GetValue(0) : null;
        }

        /// <summary>
        /// This body is empty, whereas the framework's OleDbCommand.Dispose releases the command's
        /// provider resources.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>Reads through the SQLite (or Excel) reader; whole numbers come back as Int32 as
    /// from Access (LONG, COUNT).</summary>
    public sealed class OleDbDataReader : DbDataReader
    {
        readonly DbDataReader r;
        readonly IDisposable comando;
        internal OleDbDataReader(DbDataReader interno, IDisposable cmd) { r = interno; comando = cmd; }

        static object Access(object v) { return v is long && (long)v >= int.MinValue && (long)v <= int.MaxValue ? (object)(int)(long)v : v; }

        public override object GetValue(int i)
        {
            try { return Access(r.GetValue(i)); }
            catch (SqliteException ex) { throw new OleDbException(ex.Message, ex); }
        }
        public override int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, r.FieldCount);
            for (int i = 0; i < n; i++) values[i] = GetValue(i);
            return n;
        }
        public override Type GetFieldType(int i) { var t = r.GetFieldType(i); return t == typeof(long) ? typeof(int) : t; }
        public override bool Read()
        {
            try { return r.Read(); }
            catch (SqliteException ex) { throw new OleDbException(ex.Message, ex); }
        }
        public override object this[int i] { get { return GetValue(i); } }
        public override object this[string name] { get { return GetValue(GetOrdinal(name)); } }
        public override int Depth { get { return r.Depth; } }
        public override int FieldCount { get { return r.FieldCount; } }
        public override bool HasRows { get { return r.HasRows; } }
        public override bool IsClosed { get { return r.IsClosed; } }
        public override int RecordsAffected { get { return r.RecordsAffected; } }
        public override bool GetBoolean(int i) { return Convert.ToBoolean(GetValue(i)); }
        public override byte GetByte(int i) { return r.GetByte(i); }
        public override long GetBytes(int i, long o, byte[] b, int bo, int n) { return r.GetBytes(i, o, b, bo, n); }
        public override char GetChar(int i) { return r.GetChar(i); }
        public override long GetChars(int i, long o, char[] b, int bo, int n) { return r.GetChars(i, o, b, bo, n); }
        public override string GetDataTypeName(int i) { return r.GetDataTypeName(i); }
        public override DateTime GetDateTime(int i) { return r.GetDateTime(i); }
        public override decimal GetDecimal(int i) { return r.GetDecimal(i); }
        public override double GetDouble(int i) { return Convert.ToDouble(GetValue(i)); }
        public override float GetFloat(int i) { return r.GetFloat(i); }
        public override Guid GetGuid(int i) { return r.GetGuid(i); }
        public override short GetInt16(int i) { return r.GetInt16(i); }
        public override int GetInt32(int i) { return Convert.ToInt32(GetValue(i)); }
        public override long GetInt64(int i) { return r.GetInt64(i); }
        public override string GetName(int i) { return r.GetName(i); }
        public override int GetOrdinal(string name) { return r.GetOrdinal(name); }
        public override string GetString(int i) { return r.GetString(i); }
        public override bool IsDBNull(int i) { return r.IsDBNull(i); }
        public override bool NextResult() { return r.NextResult(); }
        public override DataTable GetSchemaTable() { return r.GetSchemaTable(); }
        public override Collections.IEnumerator GetEnumerator() { return ((Collections.IEnumerable)r).GetEnumerator(); }
        public override void Close() { r.Close(); if (comando != null) comando.Dispose(); }
        protected override void Dispose(bool disposing) { if (disposing) Close(); base.Dispose(disposing); }
    }

    public sealed class OleDbDataAdapter : IDisposable
    {
        public OleDbDataAdapter(string selectCommandText, OleDbConnection selectConnection) { SelectCommand = new OleDbCommand(selectCommandText, selectConnection); }
        public OleDbCommand SelectCommand { get; private set; }

        /// <summary>Opens the connection if it is closed (and closes it again), as the framework does.</summary>
        public int Fill(DataTable dataTable)
        {
            var cn = SelectCommand.Connection;
            bool abrio = cn != null && cn.State == ConnectionState.Closed;
            if (abrio) cn.Open();
            try
            {
                int n = 0;
                using (var rd = SelectCommand.ExecuteReader())
                {
                    var col = new int[rd.FieldCount];
                    for (int i = 0; i < rd.FieldCount; i++)
                    {
                        string nombre = rd.GetName(i);
                        int k = dataTable.Columns.IndexOf(nombre);
                        if (k < 0) k = dataTable.Columns.Add(nombre, rd.GetFieldType(i)).Ordinal;
                        col[i] = k;
                    }
                    var v = new object[rd.FieldCount];
                    while (rd.Read())
                    {
                        rd.GetValues(v);
                        var fila = dataTable.NewRow();
                        for (int i = 0; i < v.Length; i++) fila[col[i]] = v[i];
                        dataTable.Rows.Add(fila);
                        n++;
                    }
                }
                return n;
            }
            finally { if (abrio) cn.Close(); }
        }

        public void Dispose() { }
    }
}
