/*
 * Runs SQL Server commands with a new connection for each call, opened, used in one transaction
 * and closed before the call returns, so nothing stays open between calls. TestConnection only
 * opens and closes a connection to report whether that works. The write methods commit when all
 * statements succeed, and roll back and rethrow otherwise.
 */
using System;

using System.Data.SqlClient;

namespace FenviVo.DataBases
{
    ///<summary>
    ///提供與微軟SQL SERVER資料庫執行常用動作的方法
    ///</summary>
    public class MicrosoftSQLServerAccess : DataBaseAccessBase
    {
        #region Private
        SqlConnection connection;
        SqlTransaction transaction;
        SqlCommand command;
        #endregion
        #region Public
        ///<summary>
        ///初始化需要使用的資料庫連線字串
        ///</summary>
        public MicrosoftSQLServerAccess(String DataBaseServer, String CatalogName, String UserID, String Password)
        {
            // Only stores the connection string; no connection is made until a method runs.
            DataBaseConnectionString = "Data Source=" + DataBaseServer + ";Initial Catalog=" + CatalogName + ";User ID=" + UserID + ";Password=" + Password;
        }

        ///<summary>
        ///測試是否能與資料庫進行連線
        ///</summary>
        public String TestConnection()
        {
            // Returns an empty string on success; on failure it returns the exception message,
            // [StackTrace] and the stack trace, and nothing is thrown.
            try
            {
                connection = new SqlConnection(DataBaseConnectionString);
                connection.Open();
                connection.Close();
                return String.Empty;
            }
            catch (Exception ex)
            {
                return ex.Message + "[StackTrace]" + ex.StackTrace;
            }
            finally
            {
                // Runs on both paths; closing an already closed SqlConnection does nothing.
                if (connection != null) { connection.Close(); connection.Dispose(); }
            }
        }

        ///<summary>
        ///不對資料庫進行查詢動作且僅需回傳執行後影響列數時執行此方法
        ///</summary>
        ///<param name="SQLServerCommand">欲執行的單一微軟SQL資料庫命令封裝物件</param>
        public Int32 ExecuteSQLNoneQuery(MicrosoftSQLServerCommand SQLServerCommand)
        {
            Int32 CommandEffectRows = Int32.MinValue;
            try
            {
                connection = new SqlConnection(DataBaseConnectionString);
                connection.Open();
                transaction = connection.BeginTransaction();

                // Enlisting in the transaction is required because the connection now has a
                // pending local transaction.
                command = SQLServerCommand.GetSqlCommand(ref connection, ref transaction);
                CommandEffectRows = command.ExecuteNonQuery();

                transaction.Commit();
                connection.Close();
            }
            catch (Exception ex)
            {
                if (transaction != null) { transaction.Rollback(); }
                throw ex;
            }
            finally
            {
                if (transaction != null) { transaction.Dispose(); transaction = null; }
                if (command != null) { command.Dispose(); }
                if (connection != null) { connection.Close(); connection.Dispose(); }
            }
            return CommandEffectRows;
        }

        ///<summary>
        ///不對資料庫進行查詢動作且僅需回傳執行後影響列數時執行此方法
        ///</summary>
        ///<param name="SQLServerCommands">欲執行的多重微軟SQL資料庫命令封裝物件陣列</param>
        public Int32 ExecuteSQLNoneQuery(MicrosoftSQLServerCommand[] SQLServerCommands)
        {
            // Sum of all row counts, e.g. 2 and 3 give 5; an empty array commits nothing and
            // returns 0.
            Int32 CommandEffectRows = 0;
            try
            {
                connection = new SqlConnection(DataBaseConnectionString);
                connection.Open();
                transaction = connection.BeginTransaction();

                // One SqlCommand is reused for every statement instead of building one per
                // statement through GetSqlCommand.
                command = new SqlCommand(String.Empty, connection, transaction);
                foreach (MicrosoftSQLServerCommand sql in SQLServerCommands)
                {
                    command.CommandText = sql.CommandBody;
                    // Clearing is needed because the command is reused; otherwise the previous
                    // statement's parameters would be sent with this one.
                    command.Parameters.Clear();
                    foreach (DataBaseCommandParameter par in sql.CommandParameters)
                    {
                        // Null values are sent as DBNull, as in MicrosoftSQLServerCommand.
                        command.Parameters.AddWithValue(par.ParameterName, par.ParameterValue ?? DBNull.Value);
                    }
                    CommandEffectRows += command.ExecuteNonQuery();
                }
                transaction.Commit();
                connection.Close();
            }
            catch (Exception ex)
            {
                // If any statement fails, the statements before it are undone as well.
                if (transaction != null) { transaction.Rollback(); }
                throw ex;
            }
            finally
            {
                if (transaction != null) { transaction.Dispose(); transaction = null; }
                if (command != null) { command.Dispose(); }
                if (connection != null) { connection.Close(); connection.Dispose(); }
            }
            return CommandEffectRows;
        }

        #endregion
    }
}
