/*
 * Pairs positional values with parameter names built from a table's columns, for a caller that
 * then runs a generated INSERT. ParmObject reads the connection string from the application's
 * acpConnStr property and lists the columns through cmDB_app. It returns two 200-slot arrays whose
 * leading entries pair "@" plus a column name with the Obj_RealField value at the same position.
 */
using System;
using System.Windows;
using System.Data;

public class cmParmObject
{
    public int Cant_Param;
    public string strDB;
    public String[] Str_Param = new String[60];
    public Object[] Obj_Param = new Object[60];
    public DataSet dsDB;
    public cmDB_app cmd;

    public void ParmObject(string TableName, object[] Obj_RealField, out string[] pStr_Param, out object[] pObj_Param)
    {
        string ConnStr;
        // Requires a running WPF Application whose acpConnStr property holds the connection
        // string.
        ConnStr = (string)(System.Windows.Application.Current.Properties["acpConnStr"]);

        strDB = "SELECT [Table Name] = OBJECT_NAME(c.object_id), [Column Name] = c.name, [Description] = ex.value, [tipoDato] = c.system_type_id FROM sys.columns c LEFT OUTER JOIN sys.extended_properties ex ON ex.major_id = c.object_id AND ex.minor_id = c.column_id AND ex.name = 'MS_Description' WHERE OBJECTPROPERTY(c.object_id, 'IsMsShipped')=0 AND OBJECT_NAME(c.object_id) = @TableName ORDER BY OBJECT_NAME(c.object_id), c.column_id";
        cmd = new cmDB_app();
        Cant_Param = 1;
        Str_Param[0] = "@TableName";
        Obj_Param[0] = TableName;
        dsDB = cmd.dba_DataSet_Param(ConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
        int i = dsDB.Tables[0].Rows.Count - 1; //Devuelve la cantidad de Datos dentro de la base de datos particular.
        // Slots past the column count stay null; the caller's own parameter count decides how many
        // of them are passed on.
        string[] aStr_Param = new String[200];
        object[] aObj_Param = new Object[200];

        for (int j = 0; j <= i; j++)
        {
            aStr_Param[j] = "@" + dsDB.Tables[0].Rows[j]["Column Name"].ToString();
            // Obj_RealField needs at least one entry per column, in column_id order.
            aObj_Param[j] = Obj_RealField[j];
        }

        pStr_Param = aStr_Param;
        pObj_Param = aObj_Param;
    }
}
