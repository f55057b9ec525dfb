/*
 * Builds a parameterized INSERT that names every column of a table and writes each value as "@"
 * plus the column name. Column names and order come from sys.columns sorted by column_id, so they
 * line up with the parameter arrays that cmInsertElement_app and cmParmObject build from the same
 * query.
 */
using System;
using System.Data;
using System.Text;

public class cmStrInsert_app
{
    public int Cant_Param;
    public string strDB;
    public String[] Str_Param = new String[60];
    public Object[] Obj_Param = new Object[60];
    public System.Data.DataSet dsDB;
    public cmDB_app cmd;

    public string strInsert(string ConnStr, String TableName)
    {
        strDB = "SELECT [Table Name] = OBJECT_NAME(c.object_id), [Column Name] = c.name, [Description] = ex.value, [tipoDato] = c.system_type_id FROM sys.columns c LEFT OUTER JOIN sys.extended_properties ex ON ex.major_id = c.object_id AND ex.minor_id = c.column_id AND ex.name = 'MS_Description' WHERE OBJECTPROPERTY(c.object_id, 'IsMsShipped')=0 AND OBJECT_NAME(c.object_id) = @TableName ORDER BY OBJECT_NAME(c.object_id), c.column_id";
        cmd = new cmDB_app();
        Cant_Param = 1;
        Str_Param[0] = "@TableName";
        Obj_Param[0] = TableName;
        dsDB = cmd.dba_DataSet_Param(ConnStr, strDB, Cant_Param, Str_Param, Obj_Param);

        DataTable dt = dsDB.Tables[0];
        // i is the last row index, -1 for a table with no listed columns, which leaves both lists
        // empty.
        int i = dt.Rows.Count - 1; //Devuelve la cantidad de Datos dentro de la base de datos particular.
        System.Text.StringBuilder strSql = new System.Text.StringBuilder();

        // Closing brackets are doubled so the table name stays a single bracketed identifier;
        // column names are written without brackets.
        strSql.Append("INSERT INTO [" + TableName.Replace("]", "]]") + "] (");
        for (int j = 0; j <= i; j++)
        {
            // A comma follows each column except the last; e.g. columns Id and Name give "INSERT
            // INTO [T] (Id, Name) VALUES (@Id, @Name)".
            if (j < i)
            {
                strSql.Append(dt.Rows[j]["Column Name"].ToString() + ", ");
            }
            else
            {
                strSql.Append(dt.Rows[j]["Column Name"].ToString());
            }
        }
        strSql.Append(") VALUES (");
        for (int j = 0; j <= i; j++)
        {
            if (j < i)
            {
                strSql.Append("@" + dt.Rows[j]["Column Name"].ToString() + ", ");
            }
            else
            {
                strSql.Append("@" + dt.Rows[j]["Column Name"].ToString());
            }
        }
        strSql.Append(")");

        return strSql.ToString();        
    }
}
