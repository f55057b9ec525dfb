/*
 * Keeps per-office monthly traffic and storage totals and records file activity. Traffic_File
 * reads the office's row for the current month, keyed by a yyyyMM string, adds the file size in
 * kilobytes to the counters chosen by ProcessType and writes all counters back. When the month has
 * no row, nothing is written. Log_File packs one event into eight positional values and inserts
 * them through cynovoDB_AppActivityLog. Both use the application's acpConnStr connection string.
 */
using System;
using System.Windows;
using System.Data;

public class cynovo_AppLogTraffic
{
    public int Cant_Param;
    public string strDB;
    public String[] Str_Param = new String[60];
    public Object[] Obj_Param = new Object[60];
    public System.Data.DataSet dsDB;
    public cmDB_app cmd;

    public void Traffic_File(string wOffice, decimal wSize, string ProcessType)
    {
        string ConnStr;
        ConnStr = (string)(Application.Current.Properties["acpConnStr"]);
        
        strDB = "SELECT * FROM cynovo_SizeTrafficControl WHERE stcOffice = @stcOffice AND stcTime = @stcTime";
        cmd = new cmDB_app();
        Cant_Param = 2;
        Str_Param[0] = "@stcOffice";
        Obj_Param[0] = wOffice;
        Str_Param[1] = "@stcTime";
        // The month is zero-padded, so March gives a key ending in "03" and the key always has six
        // characters.
        Obj_Param[1] = DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString().PadLeft(2, '0');

        dsDB = cmd.dba_DataSet_Param(ConnStr, strDB, Cant_Param, Str_Param, Obj_Param);

        // Cant is the row count from the dba_DataSet_Param call above; if several rows match, only
        // the first is read.
        if (cmd.Cant > 0)
        {
            decimal wtrUp;
            decimal wtrDown;
            decimal wtrView;
            decimal wStored;
            decimal wTrash;
            decimal wExternal;

            // Convert.ToDecimal throws on DBNull, so every counter column must hold a value.
            wtrUp = Convert.ToDecimal(dsDB.Tables[0].Rows[0]["stcTrafficUp"]);
            wtrDown = Convert.ToDecimal(dsDB.Tables[0].Rows[0]["stcTrafficDown"]);
            wtrView = Convert.ToDecimal(dsDB.Tables[0].Rows[0]["stcTrafficView"]);
            wStored = Convert.ToDecimal(dsDB.Tables[0].Rows[0]["stcStored"]);
            wTrash = Convert.ToDecimal(dsDB.Tables[0].Rows[0]["stcTrash"]);
            wExternal = Convert.ToDecimal(dsDB.Tables[0].Rows[0]["stcExternal"]);

            strDB = "UPDATE cynovo_SizeTrafficControl SET stcTrafficUp = @stcTrafficUp, " +
                "stcTrafficDown = @stcTrafficDown, stcTrafficView = @stcTrafficView, " +
                "stcStored = @stcStored, stcTrash = @stcTrash, stcExternal = @stcExternal WHERE stcOffice = @stcOffice AND stcTime = @stcTime";
            cmd = new cmDB_app();
            Cant_Param = 8;
            Str_Param[0] = "@stcTrafficUp";

            // UP adds to traffic up and to stored, DOWN adds to traffic down and subtracts from
            // stored, and COPY adds to traffic down only. VIEW, TRASH and EXTERNAL each raise one
            // counter, and any other value writes the same totals back.
            if (ProcessType == "UP")
            {
                // Sizes are divided by 1024 as decimals, so 2048 bytes add exactly 2 and 1000
                // bytes add 0.9765625.
                Obj_Param[0] = wtrUp + (wSize / 1024);
            }
            else
            {
                Obj_Param[0] = wtrUp;
            }
            Str_Param[1] = "@stcTrafficDown";
            if (ProcessType == "DOWN" | ProcessType == "COPY")
            {
                Obj_Param[1] = wtrDown + (wSize / 1024);
            }
            else
            {
                Obj_Param[1] = wtrDown;
            }
            Str_Param[2] = "@stcTrafficView";
            if (ProcessType == "VIEW")
            {
                Obj_Param[2] = wtrView + (wSize / 1024);
            }
            else
            {
                Obj_Param[2] = wtrView;
            }
            Str_Param[3] = "@stcStored";
            if (ProcessType == "UP")
            {
                Obj_Param[3] = wStored + (wSize / 1024);
            }
            else
            {
                Obj_Param[3] = wStored;
            }
            // Second pass on stored: DOWN overwrites it with the reduced value, UP keeps the sum
            // from above, and any other type keeps the old total; e.g. stored 10 with a 2048-byte
            // DOWN gives 8.
            if (ProcessType == "DOWN")
            {
                Obj_Param[3] = wStored - (wSize / 1024);
            }
            else if (ProcessType != "UP")
            {
                Obj_Param[3] = wStored;
            }
            // Values are set before their names here, but both arrays are complete before the
            // call.
            if (ProcessType == "TRASH")
            {
                Obj_Param[4] = wTrash + (wSize / 1024);
            }
            else
            {
                Obj_Param[4] = wTrash;
            }
            Str_Param[4] = "@stcTrash";
            if (ProcessType == "EXTERNAL")
            {
                Obj_Param[5] = wExternal + (wSize / 1024);
            }
            else
            {
                Obj_Param[5] = wExternal;
            }
            Str_Param[5] = "@stcExternal";
            Str_Param[6] = "@stcOffice";
            Obj_Param[6] = wOffice;
            Str_Param[7] = "@stcTime";
            // The month key is recomputed and must equal the one used in the SELECT for the UPDATE
            // to reach the row read above.
            Obj_Param[7] = DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString().PadLeft(2, '0');

            cmd.dba_NonQuery_Param(ConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
        }
    }

    public void Log_File(string wCompany, string wOffice, string wUser, 
        string ActionType, string wName, 
        string wType, decimal wSize)
    {
        // The order must follow cynovo_ActivityLog's column order, since values are bound by
        // position.
        object[] Obj_ActivityLog = new object[8];

        Obj_ActivityLog[0] = wCompany;
        Obj_ActivityLog[1] = wOffice;
        // Local time as text in the form yyyyMMdd HH:mm:ss, with every part zero-padded.
        Obj_ActivityLog[2] = DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString().PadLeft(2, '0') 
            + DateTime.Now.Day.ToString().PadLeft(2, '0') + " " 
            + DateTime.Now.Hour.ToString().PadLeft(2, '0') + ":"
            + DateTime.Now.Minute.ToString().PadLeft(2, '0') 
            + ":" + DateTime.Now.Second.ToString().PadLeft(2, '0');
        Obj_ActivityLog[3] = wUser;
        Obj_ActivityLog[4] = ActionType;
        Obj_ActivityLog[5] = wName;
        Obj_ActivityLog[6] = wType;
        // Size stored in kilobytes; 5120 bytes gives 5.
        Obj_ActivityLog[7] = wSize / 1024;

        cynovoDB_AppActivityLog log_File = new cynovoDB_AppActivityLog();

        //Insert Row en cynovo_ActivityLog

        log_File.Insert_ActivityLog(Obj_ActivityLog);
    }
}
