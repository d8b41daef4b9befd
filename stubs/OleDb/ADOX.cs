// STAND-IN for ADOX (Microsoft ADO Ext. for DDL and Security) on machines without the Access
// engine: Catalog.Create(connectionString) creates the empty base file (a SQLite file, see
// BaseAccess.cs) and returns the open connection, which has Close(), as ADOX returns its
// ADODB.Connection. Found by Db.CrearBase through Type.GetType("ADOX.Catalog").
using System.Data.Common;
using System.Data.OleDb;

namespace ADOX
{
    public class Catalog
    {
        public object Create(string connectionString)
        {
            var b = new DbConnectionStringBuilder { ConnectionString = connectionString };
            BaseAccess.Crear(System.Convert.ToString(b["Data Source"]));
            var cn = new OleDbConnection(connectionString);
            cn.Open();
            return cn;
        }
    }
}
