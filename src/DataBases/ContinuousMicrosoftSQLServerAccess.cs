/*
 * Keeps one SQL Server connection open from construction until Dispose and runs commands over it,
 * so many calls share one connection without reopening it. Each write method begins its own
 * transaction, commits it when every statement succeeds, and rolls it back and rethrows otherwise,
 * so no transaction stays open between calls. Query methods read through a SqlDataAdapter on the
 * same open connection without a transaction. Commands are built by
 * MicrosoftSQLServerCommand.GetSqlCommand. The adapter, command and transaction fields hold the
 * objects of the latest call, and Dispose releases whatever is left along with the connection.
 */
using System;
using System.Collections.Generic;

using System.Data;
using System.Data.SqlClient;

namespace FenviVo.DataBases
{
    ///<summary>
    ///專精於微軟SQL資料庫連續性存取的存取物件
    ///</summary>
    public class ContinuousMicrosoftSQLServerAccess : DataBaseAccessBase, IDisposable
    {
        #region Private
        /// <summary>
        /// Opened in the constructor, shared by every method and closed only by Dispose.
        /// </summary>
        SqlConnection connection;
        /// <summary>
        /// Transaction of the write in progress; set back to null after each write.
        /// </summary>
        SqlTransaction transaction;
        SqlCommand command;
        SqlDataAdapter adapter;
        #endregion
        #region Public
        public ContinuousMicrosoftSQLServerAccess(String DataBaseServer, String CatalogName, String UserID, String Password)
        {
            DataBaseConnectionString = "Data Source=" + DataBaseServer + ";Initial Catalog=" + CatalogName + ";User ID=" + UserID + ";Password=" + Password;
            try
            {
                connection = new SqlConnection(DataBaseConnectionString);
                // Opening here means a constructed object always holds an open connection; if Open
                // throws, the reason is recorded through the base class and the exception
                // propagates, so no object is returned.
                connection.Open();
            }
            catch (Exception ex)
            {
                //資料庫連線失敗，紀錄其失敗原因。
                SetConnectionFailReason(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Same as the other constructor but takes a complete connection string as given.
        /// </summary>
        public ContinuousMicrosoftSQLServerAccess(String SetConnectionString)
        {
            DataBaseConnectionString = SetConnectionString;
            try
            {
                connection = new SqlConnection(DataBaseConnectionString);
                connection.Open();
            }
            catch (Exception ex)
            {
                //資料庫連線失敗，紀錄其失敗原因。
                SetConnectionFailReason(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Runs one command in its own transaction and returns ExecuteNonQuery's affected-row
        /// count, which ADO.NET reports as -1 for statements other than INSERT, UPDATE and DELETE;
        /// on any failure the transaction is rolled back and the exception rethrown.
        /// </summary>
        public Int32 ExecuteSQLNoneQuery(MicrosoftSQLServerCommand SQLServerCommand)
        {
            Int32 CommandEffectRows = Int32.MinValue;
            try
            {
                transaction = connection.BeginTransaction();

                // The transaction must be passed to the command, because SqlClient refuses to run
                // a command on a connection with a pending local transaction unless the command is
                // enlisted in it.
                command = SQLServerCommand.GetSqlCommand(ref connection, ref transaction);
                CommandEffectRows = command.ExecuteNonQuery();

                transaction.Commit();
            }
            catch (Exception ex)
            {
                // Null only when BeginTransaction itself failed, in which case there is nothing to
                // undo.
                if (transaction != null) { transaction.Rollback(); }
                throw ex;
            }
            finally
            {
                // Nulling the field keeps a later call's catch block from touching this finished
                // transaction.
                if (transaction != null) { transaction.Dispose(); transaction = null; }
                if (command != null) { command.Dispose(); }
            }
            return CommandEffectRows;
        }

        /// <summary>
        /// Runs all commands in one transaction and returns the sum of their row counts, e.g.
        /// commands affecting 2 and 3 rows return 5; if any command throws, the ones before it are
        /// rolled back too. An empty array commits an empty transaction and returns 0.
        /// </summary>
        public Int32 ExecuteSQLNoneQuery(MicrosoftSQLServerCommand[] SQLServerCommands)
        {
            Int32 CommandEffectRows = 0;
            try
            {
                transaction = connection.BeginTransaction();

                command = new SqlCommand(String.Empty, connection, transaction);
                foreach (MicrosoftSQLServerCommand sql in SQLServerCommands)
                {
                    SqlCommand MultipleCommand = sql.GetSqlCommand(ref connection, ref transaction);
                    CommandEffectRows += MultipleCommand.ExecuteNonQuery();
                }
                transaction.Commit();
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
            }
            return CommandEffectRows;
        }

        /// <summary>
        /// Same all-or-nothing run as the array overload, but returns nothing and keeps its
        /// transaction in a local variable instead of the field.
        /// </summary>
        public void ExecuteSQLNoneQuery(List<MicrosoftSQLServerCommand> SQLServerCommands)
        {
            SqlTransaction LocalTransaction = null;
            try
            {
                LocalTransaction = connection.BeginTransaction();

                command = new SqlCommand(String.Empty, connection, LocalTransaction);
                foreach (MicrosoftSQLServerCommand sql in SQLServerCommands)
                {
                    SqlCommand MultipleCommand = sql.GetSqlCommand(ref connection, ref LocalTransaction);
                    MultipleCommand.ExecuteNonQuery();
                }
                LocalTransaction.Commit();
                LocalTransaction.Dispose();
            }
            catch (Exception ex)
            {
                if (LocalTransaction != null) { LocalTransaction.Rollback(); }
                throw ex;
            }
            finally
            {
                if (LocalTransaction != null) { LocalTransaction.Dispose(); }
                if (command != null) { command.Dispose(); }
            }
        }

        /// <summary>
        /// Fills a new DataTable from the command's result set; a blank or whitespace TableName
        /// leaves the table unnamed. No transaction is passed, which fits this class because no
        /// transaction stays open between calls.
        /// </summary>
        public DataTable ExecuteQuery(MicrosoftSQLServerCommand SQLServerCommand, String TableName = "")
        {
            try
            {
                //以 SqlDataAdapter 取得資料後
                adapter = new SqlDataAdapter(SQLServerCommand.GetSqlCommand(ref connection));
                DataTable Result = new DataTable();
                if (!String.IsNullOrWhiteSpace(TableName))
                {
                    Result.TableName = TableName;
                }
                adapter.Fill(Result);

                return Result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (adapter != null) { adapter.Dispose(); }
            }
        }

        /// <summary>
        /// Adds the result as a new table named TableName, creating the DataSet when it is null so
        /// the caller receives it through ref; a name already in the set throws ArgumentException
        /// before any query runs.
        /// </summary>
        public void ExecuteQuery(MicrosoftSQLServerCommand SQLServerCommand, ref DataSet dataSet, String TableName)
        {
            try
            {
                if (dataSet != null)
                {
                    if (dataSet.Tables.Contains(TableName))
                    {
                        throw new ArgumentException("TableName:" + TableName + ",與既有資料集合內表格有名稱重複");
                    }
                }
                else
                {
                    dataSet = new DataSet();
                }
                adapter = new SqlDataAdapter(SQLServerCommand.GetSqlCommand(ref connection));
                adapter.Fill(dataSet, TableName);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (adapter != null) { adapter.Dispose(); }
            }
        }
        #endregion
        #region IDisposable
        private Boolean disposedValue;
        /// <summary>
        /// The cleanup runs whether disposing is true or false; disposedValue makes later calls do
        /// nothing, so Dispose may be called more than once.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // 處置 Managed 狀態 (Managed 物件)。
                }
                if (adapter != null) { adapter.Dispose(); }
                if (transaction != null) { transaction.Dispose(); }
                if (command != null) { command.Dispose(); }
                // Closing here is what ends the connection opened by the constructor.
                if (connection != null) { connection.Close(); connection.Dispose(); }
                GC.Collect();
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // 停用 Managed 程式碼，請勿變更這個程式碼。請將清除程式碼放到上述 Dispose(bool disposing) 中。
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

    }
}
