/*
 * Writes one activity record into cynovo_ActivityLog with the generic INSERT builder and parameter
 * mapper. The values in set_ActivityLog are matched to the table's columns by position, so their
 * order must follow the table's column order.
 */
using System;
using System.Windows;

public class cynovoDB_AppActivityLog
{
    public int Cant_Param;
    public string strDB;
    public String[] Str_Param = new String[60];
    public Object[] Obj_Param = new Object[60];
    public cmDB_app cmd;

    public void Insert_ActivityLog(object[] set_ActivityLog)
    {
        string ConnStr;
        ConnStr = (string)(System.Windows.Application.Current.Properties["acpConnStr"]);

        cmStrInsert_app str = new cmStrInsert_app();
        strDB = str.strInsert(ConnStr, "cynovo_ActivityLog");

        cmd = new cmDB_app();
        // Eight parameters are bound, so this works only while the table has eight columns;
        // set_ActivityLog needs at least eight entries.
        Cant_Param = 8;

        cmParmObject obj = new cmParmObject();
        object[] Obj_RealField = new Object[200];
        Obj_RealField[0] = set_ActivityLog[0];
        Obj_RealField[1] = set_ActivityLog[1];
        Obj_RealField[2] = set_ActivityLog[2];
        Obj_RealField[3] = set_ActivityLog[3];
        Obj_RealField[4] = set_ActivityLog[4];
        Obj_RealField[5] = set_ActivityLog[5];
        Obj_RealField[6] = set_ActivityLog[6];
        Obj_RealField[7] = set_ActivityLog[7];
        
        // Replaces this object's 60-slot Str_Param and Obj_Param with the 200-slot arrays from
        // ParmObject.
        obj.ParmObject("cynovo_ActivityLog", Obj_RealField, out Str_Param, out Obj_Param);
        
        cmd.dba_NonQuery_Param(ConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
    }
}
