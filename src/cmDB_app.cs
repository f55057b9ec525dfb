using System;
using System.Data;
using System.Data.SqlClient;


/// <summary>
/// Each call opens and disposes its own connection. Only the first Cant_Param entries of the name
/// and value arrays are used, so both arrays need at least that many.
/// </summary>
public class cmDB_app
{
    public int Cant;

    /// <summary>
    /// Un nombre de Procedimiento no lleva espacios y se ejecuta como tal, con sus Parametros; una Sentencia es texto
    /// </summary>
    private static CommandType TipoComando(string StrSql)
    {
        // "dbo.usp_X" has no whitespace and runs as a procedure, while "SELECT 1" runs as text. A
        // bracketed procedure name containing a space therefore runs as text.
        return StrSql.Trim().IndexOfAny(new char[] { ' ', '\t', '\r', '\n' }) < 0 ? CommandType.StoredProcedure : CommandType.Text;
    }

    /// <summary>
    /// Ejecuta Procedimientos o Sentencias y retorna la primera columna de la primera linea del Resultado
    /// </summary>
    /// <param name="ConnStr">la Cadena de Conexion</param>
    /// <param name="StrSql">Nombre del Procedimiento o Cadena de Sentencia</param>
    /// <param name="Cant_Param">Cantidad de Parametros que lleva el Procedimiento o la Sentencia</param>
    /// <param name="Str_Param">Array con los Nombres de los Parametros que lleva el Procedimiento o la Sentencia</param>
    /// <param name="Obj_Param">Array con los valores de los Parametros que lleva el Procedimiento o la Sentencia</param>
    public object dba_Escalar_Param(string ConnStr, string StrSql, int Cant_Param, string[] Str_Param, object[] Obj_Param)
    {
        object Obj_Retornado;

        using (SqlConnection Cnx = new SqlConnection(ConnStr))
        {
            Cnx.Open();

            SqlCommand Sq = new SqlCommand(StrSql, Cnx);
            Sq.CommandType = TipoComando(StrSql);

            for (int i = 0; i < Cant_Param; i++)
            {
                // SqlParameter treats a null Value as no value supplied; SQL NULL has to be passed
                // as DBNull.Value.
                Sq.Parameters.Add(new SqlParameter(Str_Param[i], Obj_Param[i]));
            }
            // ExecuteScalar returns null when there are no rows and DBNull.Value when the first
            // column is NULL.
            Obj_Retornado = Sq.ExecuteScalar();

            Cnx.Close();

            return Obj_Retornado;
        }
    }

    /// <summary>
    /// Ejecuta un Procedimiento o Sentencia que no retorna ninguna columna y tampoco
    /// filas
    /// </summary>
    /// <param name="ConnStr">la Cadena de Conexion</param>
    /// <param name="StrSql">el nombre del Procedimiento o Sentencia</param>
    /// <param name="Cant_Param">la cantidad de Parametros a llevar</param>
    /// <param name="Str_Param">el Array con el Nombre de los Parametros</param>
    /// <param name="Obj_Param">el Array con los valores de los Parametros</param>
    public void dba_NonQuery_Param(string ConnStr, string StrSql, int Cant_Param, string[] Str_Param, object[] Obj_Param)
    {
        using (SqlConnection Cnx = new SqlConnection(ConnStr))
        {
            Cnx.Open();

            SqlCommand Sq = new SqlCommand(StrSql, Cnx);
            Sq.CommandType = TipoComando(StrSql);

            for (int i = 0; i < Cant_Param; i++)
            {
                Sq.Parameters.Add(new SqlParameter(Str_Param[i], Obj_Param[i]));
            }
            Sq.ExecuteNonQuery();

            Cnx.Close();
        }
    }

    /// <summary>
    /// funcion que recibe todos los parametros necesarios de entrada de un procedimiento  
    /// Y retorna un Dataset con la devolucion del procedimiento.
    /// </summary>
    /// <param name="ConnStr">Cadena de conexion</param>
    /// <param name="StrSql">Nombre del procedimiento almacenado en la base de datos.</param>
    /// <param name="Cant_Param">Cantidad parametro que recibe el procedimiento.</param>
    /// <param name="Str_Param">Array de string con los nombres de los parametros.</param>
    /// <param name="Obj_Param">Array de object con los valores de los parametros.</param>
    public DataSet dba_DataSet_Param(string ConnStr, string StrSql, int Cant_Param, string[] Str_Param, object[] Obj_Param)
    {
        using (SqlConnection Cnx = new SqlConnection(ConnStr))
        {
            Cnx.Open();

            SqlCommand SqC = new SqlCommand(StrSql, Cnx);
            SqC.CommandType = TipoComando(StrSql);
            DataSet DS;

            for (int i = 0; i < Cant_Param; i++)
            {
                SqC.Parameters.Add(new SqlParameter(Str_Param[i], Obj_Param[i]));
            }

            SqlDataAdapter SqD = new SqlDataAdapter(SqC);

            DS = new DataSet();
            SqD.Fill(DS);
            Cnx.Close();

            // Cant counts only the first result table, and the other methods leave it unchanged. A
            // command that returns no result set makes Tables[0] throw.
            Cant = DS.Tables[0].Rows.Count; // cantidad de filas devueltas por el DataSet
            return DS;
        }
    }
}
