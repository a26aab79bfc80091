/*
 * Runs SQL against PostgreSQL through Npgsql. TransactionBegin opens a connection and a
 * transaction and keeps them in fields. Until TransactionCommit or TransactionRollBack, every
 * command of the instance runs on that connection and in that transaction; both then end it and
 * clear the fields. Without an open transaction, Execute opens a fresh connection for each command
 * and disposes of it afterwards. ExecuteNonQuery and ExecuteRow share Execute and differ only in
 * how they run the command.
 */
using System;
using System.Configuration;
using Npgsql;

namespace PrilaNor.BISuit.DataAccess
{
    /// <summary>
    /// PostgreSQL access over the business connection string. Commands run in the open transaction
    /// when there is one, else each on a connection of its own; values go as parameters $1, $2, ...
    /// </summary>
    public class clsDataProvider
    {
        private readonly string _CurConnectionString;
        private NpgsqlConnection _CurConnection;
        private NpgsqlTransaction _CurTransaction;

        public clsDataProvider()
        {
            // A config file without the "FE_BISuit_DataConnectionSet" entry makes this line throw
            // NullReferenceException at construction.
            _CurConnectionString = ConfigurationManager.ConnectionStrings["FE_BISuit_DataConnectionSet"].ConnectionString;
        }

        #region Transaction

        public void TransactionBegin()
        {
            _CurConnection = new NpgsqlConnection(_CurConnectionString);
            _CurConnection.Open();
            _CurTransaction = _CurConnection.BeginTransaction();
        }

        public void TransactionCommit()
        {
            // With no open transaction, the null field makes Commit throw, whereas RollBack
            // returns quietly.
            _CurTransaction.Commit();
            TransactionClose();
        }

        //No open transaction: nothing to do
        public void TransactionRollBack()
        {
            if (_CurTransaction == null) return;
            _CurTransaction.Rollback();
            TransactionClose();
        }

        private void TransactionClose()
        {
            // Clearing both fields sends later commands back to a connection of their own per
            // call.
            _CurConnection.Dispose();
            _CurConnection = null;
            _CurTransaction = null;
        }

        #endregion

        #region Command

        public int ExecuteNonQuery(string strSQL, params object[] arrValues)
        {
            return Execute(strSQL, arrValues, objCmd => objCmd.ExecuteNonQuery());
        }

        //The first row's values; null when there is no row
        public object[] ExecuteRow(string strSQL, params object[] arrValues)
        {
            return Execute(strSQL, arrValues, objCmd =>
            {
                using (NpgsqlDataReader objReader = objCmd.ExecuteReader())
                {
                    // Only the first row is read; any further rows are dropped when the reader is
                    // disposed.
                    if (!objReader.Read()) return null;
                    object[] arrRow = new object[objReader.FieldCount];
                    // SQL NULL columns arrive as DBNull.Value rather than null, so callers test
                    // with "as string" and not with a null check.
                    objReader.GetValues(arrRow);
                    return arrRow;
                }
            });
        }

        private T Execute<T>(string strSQL, object[] arrValues, Func<NpgsqlCommand, T> funcRun)
        {
            // The comparison with _CurConnection tells the two cases apart: a connection made here
            // is opened and then disposed in the finally block, and the transaction's connection
            // is left open.
            NpgsqlConnection objConn = _CurConnection ?? new NpgsqlConnection(_CurConnectionString);
            try
            {
                if (objConn != _CurConnection) objConn.Open();
                using (NpgsqlCommand objCmd = new NpgsqlCommand(strSQL, objConn, _CurTransaction))
                {
                    // Parameters have no names, so Npgsql binds them in order to $1, $2 and so on.
                    // A null value is sent as DBNull.Value, that is, as SQL NULL.
                    foreach (object objValue in arrValues)
                        objCmd.Parameters.Add(new NpgsqlParameter { Value = objValue ?? DBNull.Value });
                    return funcRun(objCmd);
                }
            }
            finally
            {
                if (objConn != _CurConnection) objConn.Dispose();
            }
        }

        #endregion
    }
}
