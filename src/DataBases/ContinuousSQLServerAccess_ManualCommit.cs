/*
 * Holds one open SQL Server connection and gathers writes into a single transaction that is saved
 * only when the caller calls Commit, or discarded by RollBack or Dispose. The first write after
 * construction, Commit or RollBack begins a transaction, and later writes join it until one of
 * those ends it. A failing write rethrows without rolling back, so the pending transaction and the
 * writes before it stay open for the caller to decide. Queries are enlisted in the same
 * transaction, so they see writes not yet committed. ContinuousDataBaseAccessBase adds the Commit
 * and RollBack contract on top of DataBaseAccessBase.
 */
using System;
using System.Collections.Generic;

using System.Data;
using System.Data.SqlClient;

namespace FenviVo.DataBases
{
    /// <summary>
    /// Base for access objects whose writes wait for an explicit Commit or RollBack.
    /// </summary>
    public abstract class ContinuousDataBaseAccessBase : DataBaseAccessBase
    {
        /// <summary>
        /// True when no transaction is pending: set on connecting and after Commit or RollBack,
        /// cleared when a write begins a transaction.
        /// </summary>
        protected Boolean TransactionCommitted;
        public abstract void RollBack();
        public abstract void Commit();
    }
    ///<summary>
    ///可連續性執行資料庫指令，確認無誤時手動執行Commit()才會寫入資料庫
    ///</summary>
    public class ContinuousSQLServerAccess_ManualCommit : ContinuousDataBaseAccessBase, IDisposable
    {
        #region Private
        SqlConnection connection;
        SqlTransaction transaction;
        SqlCommand command;
        SqlDataAdapter adapter;
        #endregion
        #region Public
        public ContinuousSQLServerAccess_ManualCommit(String DataBaseServer, String CatalogName, String UserID, String Password)
        {
            DataBaseConnectionString = "Data Source=" + DataBaseServer + ";Initial Catalog=" + CatalogName + ";User ID=" + UserID + ";Password=" + Password;
            try
            {
                connection = new SqlConnection(DataBaseConnectionString);
                connection.Open();
                // Starts in the no-pending state, so the first write begins a transaction, and
                // Commit or RollBack called before any write does nothing.
                TransactionCommitted = true;
            }
            catch (Exception ex)
            {
                //資料庫連線失敗，紀錄其失敗原因。
                SetConnectionFailReason(ex);
                throw ex;
            }
        }

        public ContinuousSQLServerAccess_ManualCommit(String SetConnectionString)
        {
            DataBaseConnectionString = SetConnectionString;
            try
            {
                connection = new SqlConnection(DataBaseConnectionString);
                connection.Open();
                TransactionCommitted = true;
            }
            catch (Exception ex)
            {
                //資料庫連線失敗，紀錄其失敗原因。
                SetConnectionFailReason(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Runs one command inside the pending transaction and returns its affected-row count;
        /// nothing is committed here.
        /// </summary>
        public Int32 ExecuteSQLNoneQuery(MicrosoftSQLServerCommand SQLServerCommand)
        {
            Int32 CommandEffectRows = Int32.MinValue;
            try
            {
                // Writes after the last Commit or RollBack start a new transaction; until then they
                // join the open one, which counts as pending from the moment it begins.
                if (transaction == null || TransactionCommitted) { transaction = connection.BeginTransaction(); TransactionCommitted = false; }

                command = SQLServerCommand.GetSqlCommand(ref connection, ref transaction);
                CommandEffectRows = command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // No rollback here: the transaction stays pending, and the caller must call
                // RollBack or Dispose to undo the earlier writes in it.
                throw ex;
            }
            finally
            {
                if (command != null) { command.Dispose(); }
            }

            return CommandEffectRows;
        }

        /// <summary>
        /// Adds each command to the pending transaction and returns the sum of their row counts,
        /// e.g. 2 and 3 give 5; if one throws, the commands before it remain in the pending
        /// transaction.
        /// </summary>
        public Int32 ExecuteSQLNoneQuery(MicrosoftSQLServerCommand[] SQLServerCommands)
        {
            Int32 CommandEffectRows = 0;
            try
            {
                if (transaction == null || TransactionCommitted) { transaction = connection.BeginTransaction(); TransactionCommitted = false; }

                command = new SqlCommand(String.Empty, connection, transaction);
                foreach (MicrosoftSQLServerCommand sql in SQLServerCommands)
                {
                    SqlCommand MultipleCommand = sql.GetSqlCommand(ref connection, ref transaction);
                    CommandEffectRows += MultipleCommand.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (command != null) { command.Dispose(); }
            }
            return CommandEffectRows;
        }

        /// <summary>
        /// Same as the array overload, without a return value.
        /// </summary>
        public void ExecuteSQLNoneQuery(List<MicrosoftSQLServerCommand> SQLServerCommands)
        {
            try
            {
                if (transaction == null || TransactionCommitted) { transaction = connection.BeginTransaction(); TransactionCommitted = false; }

                command = new SqlCommand(String.Empty, connection, transaction);
                foreach (MicrosoftSQLServerCommand sql in SQLServerCommands)
                {
                    SqlCommand MultipleCommand = sql.GetSqlCommand(ref connection, ref transaction);
                    MultipleCommand.ExecuteNonQuery();

                }

            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (command != null) { command.Dispose(); }
            }
        }

        /// <summary>
        /// Commits every write since the transaction began; with nothing pending it does nothing.
        /// Example: two writes, then Commit, then a third write begins a new transaction that a
        /// later Commit or RollBack controls.
        /// </summary>
        public override void Commit()
        {
            if (!TransactionCommitted)
            {
                transaction.Commit();
                TransactionCommitted = true;
            }
        }

        /// <summary>
        /// Undoes every write since the transaction began and returns to the no-pending state; with
        /// nothing pending it does nothing.
        /// </summary>
        public override void RollBack()
        {
            if (!TransactionCommitted)
            {
                transaction.Rollback();
                TransactionCommitted = true;
            }
        }

        /// <summary>
        /// Passing the field transaction enlists the query in the pending transaction, which
        /// SqlClient requires while one is pending, and lets it read the uncommitted writes made
        /// through this object.
        /// </summary>
        public DataTable ExecuteQuery(MicrosoftSQLServerCommand SQLServerCommand, String TableName = "")
        {
            try
            {
                //以 SqlDataAdapter 取得資料後
                adapter = new SqlDataAdapter(SQLServerCommand.GetSqlCommand(ref connection, ref transaction));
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
        /// Adds the result as a new table named TableName and creates the DataSet when it is null;
        /// a duplicate name throws ArgumentException before the query runs.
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
                adapter = new SqlDataAdapter(SQLServerCommand.GetSqlCommand(ref connection, ref transaction));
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
        protected virtual void Dispose(Boolean disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // 處置 Managed 狀態 (Managed 物件)。
                }
                if (adapter != null) { adapter.Dispose(); }
                // Pending writes are rolled back before disposal, so disposing without Commit
                // discards them.
                if (transaction != null) { if (!TransactionCommitted) { transaction.Rollback(); } transaction.Dispose(); }
                if (command != null) { command.Dispose(); }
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
