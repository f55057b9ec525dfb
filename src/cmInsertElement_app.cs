/*
 * Inserts one row into any table by reading its column list from SQL Server metadata and binding
 * the given values to the columns by position. The INSERT text comes from cmStrInsert_app, the
 * parameter names from a second run of the same sys.columns query, and cmDB_app executes both.
 */
using System;
using System.Data;

public class cmInsertElement_app
{
    public int Cant_Param;
    public string strDB;
    /// <summary>
    /// Fixed at 60 slots, so binding a table with more than 60 columns throws
    /// IndexOutOfRangeException.
    /// </summary>
    public string[] Str_Param = new String[60];
    public object[] Obj_Param = new Object[60];
    public cmDB_app cmd;
    /// <summary>
    /// Ingresa un registro de cualquier tabla
    /// </summary>
    public void Insert_Element(string ConnStr, object[] set_Values, string TableName, int Cant_Element)
    {
        cmStrInsert_app str = new cmStrInsert_app();
        strDB = str.strInsert(ConnStr, TableName);

        // The query contains spaces, so cmDB_app runs it as text and not as a stored procedure
        // name.
        string strXml = "SELECT [Table Name] = OBJECT_NAME(c.object_id), [Column Name] = c.name, [Description] = ex.value, [tipoDato] = c.system_type_id FROM sys.columns c LEFT OUTER JOIN sys.extended_properties ex ON ex.major_id = c.object_id AND ex.minor_id = c.column_id AND ex.name = 'MS_Description' WHERE OBJECTPROPERTY(c.object_id, 'IsMsShipped')=0 AND OBJECT_NAME(c.object_id) = @TableName ORDER BY OBJECT_NAME(c.object_id), c.column_id";
        cmd = new cmDB_app();
        Cant_Param = 1;
        Str_Param[0] = "@TableName";
        Obj_Param[0] = TableName;
        DataSet ds = cmd.dba_DataSet_Param(ConnStr, strXml, Cant_Param, Str_Param, Obj_Param);

        // Columns arrive in column_id order, so set_Values[j] must hold the j-th column's value,
        // with at least one entry per column.
        for (int i = ds.Tables[0].Rows.Count - 1, j = 0; j <= i; j++)
        {
            Str_Param[j] = "@" + ds.Tables[0].Rows[j]["Column Name"].ToString();
            Obj_Param[j] = set_Values[j];
        }

        // Only the first Cant_Element parameters are bound, while the INSERT references every
        // column.
        Cant_Param = Cant_Element;

        try
        {
            cmd.dba_NonQuery_Param(ConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
        }
        catch (Exception)
        {
            // El llamador informa el error: no se da por insertada una fila que no existe
            throw;
        }
    }
}
