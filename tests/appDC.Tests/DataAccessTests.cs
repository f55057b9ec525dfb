/*
 * Runs cmDB_app, cmStrInsert_app and cmInsertElement_app against the SqlServerStandIn server,
 * checking parameterised inserts, updates, reads and scalars, the row count left in Cant, the
 * server errors that must reach callers as SqlException, and the column order strInsert builds its
 * statement from.
 */
using System.Data;
using System.Data.SqlClient;
using Xunit;

/// <summary>
/// xUnit creates the fixture once and hands the same instance to every test in the class; its
/// ConnStr points the code under test at that server.
/// </summary>
public class DataAccessTests : IClassFixture<SqlServerStandIn>
{
    private readonly string connStr;

    public DataAccessTests(SqlServerStandIn server)
    {
        connStr = server.ConnStr;
    }

    [Fact]
    public void cmDB_app_reads_with_parameters_counts_rows_changes_a_row_and_returns_a_scalar()
    {
        var cmd = new cmDB_app();
        cmd.dba_NonQuery_Param(connStr, "INSERT INTO secEmpresa (idEmpresa, Nombre) VALUES (@id, @nombre)", 2, new[] { "@id", "@nombre" }, new object[] { 7, "Empresa Siete" });
        cmd.dba_NonQuery_Param(connStr, "INSERT INTO secEmpresa (idEmpresa, Nombre) VALUES (@id, @nombre)", 2, new[] { "@id", "@nombre" }, new object[] { 8, "Empresa Ocho" });
        cmd.dba_NonQuery_Param(connStr, "UPDATE secEmpresa SET Nombre = @nombre WHERE idEmpresa = @id", 2, new[] { "@nombre", "@id" }, new object[] { "Empresa Siete Bis", 7 });

        // Ordered by name, Empresa Ocho comes before Empresa Siete Bis, and Cant is expected to
        // hold the 2 rows read.
        DataSet ds = cmd.dba_DataSet_Param(connStr, "SELECT idEmpresa, Nombre FROM secEmpresa WHERE idEmpresa >= @desde ORDER BY Nombre", 1, new[] { "@desde" }, new object[] { 7 });
        Assert.Equal(2, cmd.Cant);
        Assert.Equal("Empresa Ocho", ds.Tables[0].Rows[0]["Nombre"]);
        Assert.Equal("Empresa Siete Bis", ds.Tables[0].Rows[1]["Nombre"]);
        // Convert.ToInt32 is needed because SqlServerStandIn sends whole numbers as bigint, so the
        // cell holds a long.
        Assert.Equal(7, System.Convert.ToInt32(ds.Tables[0].Rows[1]["idEmpresa"]));

        // Expects exactly the 2 rows inserted above, so this assumes no other test in the class
        // adds rows to secEmpresa.
        object count = cmd.dba_Escalar_Param(connStr, "SELECT COUNT(*) FROM secEmpresa", 0, new string[0], new object[0]);
        Assert.Equal(2, System.Convert.ToInt32(count));
    }

    [Fact]
    public void The_server_refuses_an_unknown_table_and_a_parameter_without_a_value()
    {
        var cmd = new cmDB_app();
        // Expects SQL Server's number 208, invalid object name, for a table that does not exist.
        var unknown = Assert.Throws<SqlException>(() => cmd.dba_DataSet_Param(connStr, "SELECT * FROM cynovo_NoExiste", 0, new string[0], new object[0]));
        Assert.Equal(208, unknown.Number);

        // A null value, unlike DBNull.Value, leaves @Texto unsupplied, so the server answers 8178
        // and the test expects that to surface as SqlException.
        var noValue = Assert.Throws<SqlException>(() => cmd.dba_NonQuery_Param(connStr, "UPDATE secParam SET Texto = @Texto WHERE idParam = @idParam", 2, new[] { "@Texto", "@idParam" }, new object[] { null, 1100 }));
        Assert.Equal(8178, noValue.Number);
    }

    [Fact]
    public void strInsert_lists_the_columns_of_a_table_in_their_order()
    {
        // Columns are expected in table order, each named once in the column list and once as a
        // parameter.
        string sql = new cmStrInsert_app().strInsert(connStr, "cynovo_Document");
        Assert.Equal("INSERT INTO [cynovo_Document] (docCompany, docOffice, docName, docFileType, docContainerCode) VALUES (@docCompany, @docOffice, @docName, @docFileType, @docContainerCode)", sql);
    }

    [Fact]
    public void Insert_Element_inserts_by_position_and_reports_a_refused_statement()
    {
        var insert = new cmInsertElement_app();
        object[] audit = { "20200211 09:05", "SIGN_DSC", "A", "firmante", "CN=AC de Prueba", "20250211", "CN=AC de Prueba, O=Prueba", "Digitalización Certificada" };
        insert.Insert_Element(connStr, audit, "cynovo_TrustAudit", 8);

        // Con una cantidad menor que las columnas, el servidor rechaza la sentencia: ninguna fila, y el llamador lo sabe
        object[] other = { "20200212 10:00", "SIGN_DSC", "A", "otro", "CN=AC", "20250212", "CN=AC", "Digitalización Certificada" };
        // The single row counted below shows the refused statement left nothing behind.
        Assert.Throws<SqlException>(() => insert.Insert_Element(connStr, other, "cynovo_TrustAudit", 6));

        var cmd = new cmDB_app();
        DataSet ds = cmd.dba_DataSet_Param(connStr, "SELECT * FROM cynovo_TrustAudit", 0, new string[0], new object[0]);
        Assert.Equal(1, cmd.Cant);
        Assert.Equal(audit, ds.Tables[0].Rows[0].ItemArray);
    }
}
