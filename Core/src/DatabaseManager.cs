/*
 * Runs SQL against a SQLite file and returns results as row counts, strings or DataTables, with
 * optional per-instance transactions and named prepared statements. Connections live in a static
 * dictionary keyed by manager name, so every instance built with the same name shares one
 * connection. It is opened lazily by DatabaseConnection, and each query locks on it. A statement
 * must be registered with PrepareStatement under a key before the prepared methods can use that
 * key. SQLite corruption errors set a process-wide flag, and the non-query and scalar paths run a
 * REINDEX and retry once when an exception's HResult matches 0x80004005.
 */
using APICommon.Common;
using log4net;
using Mono.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Core {
	public class DatabaseManager {
		private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Shared by all instances in the process and keyed by manager name. A stored null means
		/// opening failed, and DatabaseConnection treats it like a missing entry, so the next
		/// access tries to open again.
		/// </summary>
		private static readonly Dictionary<string, SqliteConnection> DatabaseConnections = new Dictionary<string, SqliteConnection>();

		private readonly string _managerName;
		private readonly string _dbConnectionString;
		/// <summary>
		/// Kept per instance while the connection may be shared by name. Each command is given this
		/// transaction only while it is non-null, so statements run outside any transaction
		/// otherwise.
		/// </summary>
		private SqliteTransaction _activeTransaction = null;
		/// <summary>
		/// Static, so corruption seen by any manager is visible through every instance; nothing in
		/// this class sets it back to false.
		/// </summary>
		private static bool _corruptionFound = false;

		/// <summary>
		/// Each command is bound to whatever connection DatabaseConnection returned when
		/// PrepareStatement ran, and its parameter collection is replaced on every use.
		/// </summary>
		private readonly Dictionary<string, SqliteCommand> _preparedStatements = new Dictionary<string, SqliteCommand>();

		/// <summary>
		/// Opens on first access and returns the same object afterwards, which is also the lock
		/// target for every query. When CreateConnection returns null, that null is stored and
		/// returned, so a following lock on it throws ArgumentNullException.
		/// </summary>
		public SqliteConnection DatabaseConnection {
			get {
				if (!DatabaseConnections.ContainsKey(_managerName) || DatabaseConnections[_managerName] == null) {
					LogWriter.Debug("Connecting to database [" + _dbConnectionString + "]");
					DatabaseConnections[_managerName] = CreateConnection(_dbConnectionString);
				}

				return DatabaseConnections[_managerName];
			}
		}

		public static bool CorruptionFound {
			get {
				return _corruptionFound;
			}
		}

		/// <summary>
		/// No connection is opened here; only the string is built. For example, inputFile "data.db"
		/// gives "URI=file:data.db,Version=3,BusyTimeout=100,cache=shared", and the connection
		/// opens on the first DatabaseConnection access.
		/// </summary>
		public DatabaseManager(string inputFile, string managerName) {
			_managerName = managerName;
			LogWriter.Debug("Instantiated manager Name[" + _managerName + "]");

			try {
				_dbConnectionString = string.Format("URI=file:{0},Version=3,BusyTimeout=100,cache=shared", inputFile);
			} catch(SqliteException e) {
				if(e.ErrorCode == SQLiteErrorCode.Corrupt) {
					HandleCorruption(e);
				} else {
					LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed creating database connection"));
				}
				throw;
			} catch(Exception e) {
				LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed creating database connection"));
				throw;
			}
		}

		/// <summary>
		/// Logs a failure to construct or open and returns null instead of throwing, leaving the
		/// caller to deal with the null.
		/// </summary>
		private static SqliteConnection CreateConnection(string connectionString) {
			try {
				SqliteConnection connection = new SqliteConnection(connectionString);
				connection.Open();
				return connection;
			} catch(Exception e) {
				LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed connecting to database"));
			}
			return null;
		}

		/// <summary>
		/// Drops only the dictionary entry and does not close the connection, so Cleanup calls
		/// Disconnect first.
		/// </summary>
		private void RemoveConnection() {
			if (DatabaseConnections.ContainsKey(_managerName)) {
				DatabaseConnections.Remove(_managerName);
			}
		}

		/// <summary>
		/// Closes the connection but keeps it in the dictionary. DatabaseConnection will keep
		/// returning this closed object until Cleanup removes the entry, and only then does the
		/// next access open a new one.
		/// </summary>
		public void Disconnect() {
			if(DatabaseConnections.ContainsKey(_managerName) && DatabaseConnections[_managerName] != null && DatabaseConnections[_managerName].State != System.Data.ConnectionState.Closed) {
				DatabaseConnections[_managerName].Close();
			}
		}

		/// <summary>
		/// Closing before removing ensures the connection is shut while it can still be reached
		/// through the dictionary. After this, the next query for this name opens a fresh
		/// connection.
		/// </summary>
		public void Cleanup() {
			Disconnect();
			RemoveConnection();
		}

		private static void HandleCorruption(Exception e) {
			LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "SQLite Database corruption found"));

			_corruptionFound = true;
		}

		/// <summary>
		/// Allows only one transaction per instance and returns false rather than throwing when one
		/// is open.
		/// </summary>
		public bool StartTransaction() {
			if(_activeTransaction == null) {
				lock(DatabaseConnection) {
					LogWriter.Info("Started Transaction");
					_activeTransaction = DatabaseConnection.BeginTransaction();
					return true;
				}
			} else {
				LogWriter.Error("Cannot start a transaction when one is already active, commit " + "existing transactions first");
				return false;
			}
		}

		/// <summary>
		/// Commit failures are logged and reported through the return value, not rethrown; a
		/// corrupt-database error also sets CorruptionFound.
		/// </summary>
		public bool CommitTransaction() {
			if(_activeTransaction != null) {
				lock(DatabaseConnection) {
					LogWriter.Info("Committed Transaction");
					bool committed = true;
					try {
						_activeTransaction.Commit();
					} catch(SqliteException e) {
						committed = false;
						if (e.ErrorCode == SQLiteErrorCode.Corrupt) {
							HandleCorruption(e);
						} else {
							LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed committing transaction"));
						}
					} catch(Exception e) {
						committed = false;
						LogWriter.Error("Failed committing transaction: " + ErrorHandler.ExtractExceptionInfo(e));
					}
					// The transaction is cleared even when Commit threw; false is returned then.
					_activeTransaction = null;
					return committed;
				}
			} else {
				LogWriter.Error("No active transaction to commit");
				return false;
			}
		}

		/// <summary>
		/// Exceptions from Rollback are not caught here, so if it throws, _activeTransaction stays
		/// set and a later StartTransaction returns false.
		/// </summary>
		public bool RollbackTransaction() {
			if(_activeTransaction != null) {
				lock(DatabaseConnection) {
					LogWriter.Info("Rolled back Transaction");
					_activeTransaction.Rollback();
					_activeTransaction = null;
					return true;
				}
			} else {
				LogWriter.Error("No active transaction to rollback");
				return false;
			}
		}

		/// <summary>
		/// A new command is built per call. The empty command assigned first gives the finally
		/// block something to dispose if the lock or constructor throws. Errors are logged, flagged
		/// on corruption, and rethrown.
		/// </summary>
		public DataTable GetDataTable(string sql) {
			LogWriter.Info("GetDataTable[" + sql + "]");
			DataTable dt = new DataTable();
			SqliteCommand command = new SqliteCommand();
			try {
				lock(DatabaseConnection) {
					command = new SqliteCommand(sql, DatabaseConnection);
					if(_activeTransaction != null) {
						command.Transaction = _activeTransaction;
					}
					FillDatatable(command, dt);
				}
			} catch(SqliteException e) {
				if (e.ErrorCode == SQLiteErrorCode.Corrupt) {
					HandleCorruption(e);
				} else {
					LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e));
				}
				throw;
			} catch(Exception e) {
				LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e));
				throw;
			} finally {
				command.Dispose();
			}

			LogWriter.Info("Rows Returned[" + dt.Rows.Count + "]");
			return dt;
		}

		/// <summary>
		/// The log line indexes _preparedStatements[key] first, so an unregistered key throws
		/// KeyNotFoundException before any work is done.
		/// </summary>
		public DataTable GetDataTableViaPrepared(string key, Dictionary<string, object> parameters) {
			LogWriter.Info("GetDataTableViaPrepared[" + key + "][" + _preparedStatements[key].CommandText + "]");
			DataTable dt = new DataTable();
			LogParameters(parameters);
			// Parameter replacement and execution share one lock, so another thread cannot swap
			// the shared command's parameters between the two steps.
			lock(DatabaseConnection) {
				AddParametersToCommand(key, parameters);

				try {
					if(_activeTransaction != null) {
						_preparedStatements[key].Transaction = _activeTransaction;
					}
					FillDatatable(_preparedStatements[key], dt);
				} catch(SqliteException e) {
					if (e.ErrorCode == SQLiteErrorCode.Corrupt) {
						HandleCorruption(e);
					} else {
						LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e));
					}
					throw;
				} catch(Exception e) {
					LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e));
					throw;
				}
			}

			LogWriter.Info("Rows Returned[" + dt.Rows.Count + "]");
			return dt;
		}

		/// <summary>
		/// Columns are created from the reader's field names and types, then each row is copied
		/// with the getter matching its column type. A null cell, or a type outside the listed
		/// ones, is left as DBNull, the default in a new row.
		/// </summary>
		private static void FillDatatable(SqliteCommand command, DataTable dt) {
			try {
				SqliteDataReader reader = command.ExecuteReader();
				int fieldCount = reader.FieldCount;

				// DataTable rejects duplicate column names, so a query such as "select a.id, b.id"
				// throws here unless its columns are aliased.
				for(int i = 0; i < reader.FieldCount; i++) {
					DataColumn col = new DataColumn {
						DataType = reader.GetFieldType(i),
						ColumnName = reader.GetName(i),
					};
					dt.Columns.Add(col);
				}

				while(reader.Read()) {
					DataRow row = dt.NewRow();
					for(int i = 0; i < fieldCount; i++) {
						if(!reader.IsDBNull(i)) {
							if(reader.GetFieldType(i) == typeof(string)) {
								row[dt.Columns[i].ColumnName.ToString()] = reader.GetString(i);
							} else if(reader.GetFieldType(i) == typeof(Int16)) {
								row[dt.Columns[i].ColumnName.ToString()] = reader.GetInt16(i);
							} else if(reader.GetFieldType(i) == typeof(Int32)) {
								row[dt.Columns[i].ColumnName.ToString()] = reader.GetInt32(i);
							} else if(reader.GetFieldType(i) == typeof(Int64)) {
								row[dt.Columns[i].ColumnName.ToString()] = reader.GetInt64(i);
							} else if(reader.GetFieldType(i) == typeof(bool)) {
								// The raw value goes through SafeCastToBoolean, so a stored long
								// such as 1 becomes true where GetBoolean is not used.
								row[dt.Columns[i].ColumnName.ToString()] = SafeCastToBoolean(reader.GetValue(i));
							} else if(reader.GetFieldType(i) == typeof(byte)) {
								row[dt.Columns[i].ColumnName.ToString()] = reader.GetByte(i);
							} else if(reader.GetFieldType(i) == typeof(char)) {
								row[dt.Columns[i].ColumnName.ToString()] = reader.GetChar(i);
							} else if(reader.GetFieldType(i) == typeof(DateTime)) {
								row[dt.Columns[i].ColumnName.ToString()] = reader.GetDateTime(i);
							} else if(reader.GetFieldType(i) == typeof(decimal)) {
								row[dt.Columns[i].ColumnName.ToString()] = reader.GetDecimal(i);
							} else if(reader.GetFieldType(i) == typeof(double)) {
								row[dt.Columns[i].ColumnName.ToString()] = reader.GetDouble(i);
							} else if(reader.GetFieldType(i) == typeof(float)) {
								row[dt.Columns[i].ColumnName.ToString()] = reader.GetFloat(i);
							} else if(reader.GetFieldType(i) == typeof(Guid)) {
								row[dt.Columns[i].ColumnName.ToString()] = reader.GetGuid(i);
							}
						}
					}
					dt.Rows.Add(row);
				}
				dt.EndLoadData();
				reader.Close();
				reader.Dispose();
			} catch(SqliteException e) {
				if (e.ErrorCode == SQLiteErrorCode.Corrupt) {
					HandleCorruption(e);
				} else {
					LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e));
				}
				throw;
			} catch(Exception e) {
				LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e));
				throw;
			}
		}

		/// <summary>
		/// Each attempt builds and disposes its own command, and rowsAffected keeps the count from
		/// the last successful attempt.
		/// </summary>
		public int ExecuteNonQuery(string sql) {
			LogWriter.Info("ExecuteNonQuery[" + sql + "]");
			int rowsAffected = 0;

			int retries = 0;
			bool retry = true;
			while(retry) {
				if(retries > 0) {
					LogWriter.Warn(string.Format("Retrying [{0}] times NonQuery [{1}]", retries, sql));
				}
				try {
					retry = false;
					lock(DatabaseConnection) {
						SqliteCommand command = new SqliteCommand(sql, DatabaseConnection);
						if(_activeTransaction != null) {
							command.Transaction = _activeTransaction;
						}
						rowsAffected = command.ExecuteNonQuery();
						command.Dispose();
					}
					LogWriter.Info("Rows effected[" + rowsAffected + "]");
				} catch(Exception e) {
					// Only one repair and retry is made per call: retries goes from 0 to 1, and a
					// second failure is logged and rethrown. The repair's own REINDEX is not
					// repaired again, which would recurse without end.
					if(CheckExceptionForCorruptImage(e) && retries < 1 && sql != "REINDEX") {
						LogWriter.Error(string.Format("Corrupt Database File found while performing NonQuery [{0}]", sql));
						TryFixDatabase();
						retries++;
						retry = true;
					} else {
						LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, string.Format("Failed performing NonQuery [{0}]", sql)));
						throw;
					}
				}
			}

			return rowsAffected;
		}

		/// <summary>
		/// Checks to see if the exception was a corruption in the db image
		/// </summary>
		/// <param name="exception">Exception object to check if its corruption</param>
		private static bool CheckExceptionForCorruptImage(Exception exception) {
			// HResult is an int, so the cast to uint lets it be compared with the hex literal; an
			// HResult of -2147467259 becomes 0x80004005. Any exception type with that HResult
			// counts, not only SqliteException.
			uint hResult = (uint)exception.HResult;
			return hResult == 0x80004005;
		}

		/// <summary>
		/// Called from inside the callers' lock on the connection. C# locks are re-entrant on the
		/// same thread, so the REINDEX in ExecuteNonQuery can take that lock again without
		/// blocking.
		/// </summary>
		internal void TryFixDatabase() {
			LogWriter.Warn("Trying to fix the database..");

			// The pause comes before REINDEX. The REINDEX goes through ExecuteNonQuery, so it
			// takes the same lock as any other statement; its failure is logged there and the
			// caller's retry goes ahead.
			Thread.Sleep(500);

			// Rebuild the index, which seems to fix malformed database images
			try {
				ExecuteNonQuery("REINDEX");
			} catch(Exception) {
			}
		}

		/// <summary>
		/// The whole retry loop, including the REINDEX repair, runs while the connection is locked.
		/// A failure that is not retried is rethrown by the inner catch and then logged and
		/// rethrown again by the outer one.
		/// </summary>
		public int ExecutePreparedNonQuery(string key, Dictionary<string, object> parameters) {
			LogWriter.Info(string.Format("ExecutePreparedNonQuery[{0}][{1}]", key, _preparedStatements[key].CommandText));
			try {
				LogParameters(parameters);
				lock(DatabaseConnection) {
					AddParametersToCommand(key, parameters);
					if(_activeTransaction != null) {
						_preparedStatements[key].Transaction = _activeTransaction;
					}
					int rowsAffected = 0;
					if(_preparedStatements.ContainsKey(key)) {
						int retries = 0;
						bool retry = true;
						while(retry) {
							if(retries > 0) {
								LogWriter.Warn(string.Format("Retrying [{0}] times PreparedNonQuery [{1}][{2}]", retries, key, _preparedStatements[key].CommandText));
							}
							try {
								retry = false;
								rowsAffected = _preparedStatements[key].ExecuteNonQuery();
							} catch(Exception e) {
								if(CheckExceptionForCorruptImage(e) && retries < 1) {
									LogWriter.Error(string.Format("Corrupt Database File found while executing PreparedNonQuery [{0}][{1}]", key, _preparedStatements[key].CommandText));
									TryFixDatabase();
									retries++;
									retry = true;
								} else {
									throw;
								}
							}
						}
					}
					LogWriter.Info("Rows affected[" + rowsAffected + "]");
					return rowsAffected;
				}
			} catch(Exception e) {
				LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, string.Format("Failed executing PreparedNonQuery[{0}]", key)));
				throw;
			}
		}

		/// <summary>
		/// Non-null values are logged through StringHelper's snippet helper. For a null value,
		/// string.Format prints an empty Value[].
		/// </summary>
		private static void LogParameters(Dictionary<string, object> parameters) {
			foreach(string key in parameters.Keys) {
				if(parameters[key] != null) {
					LogWriter.Debug("\t Key[" + key + "] " + StringHelper.LargeStringDebugSnippet("Value: ", parameters[key].ToString()));
				} else {
					LogWriter.Debug(string.Format("\t Key[{0}] Value[{1}]", key, parameters[key]));
				}
			}
		}

		/// <summary>
		/// Returns the result's string form, or "" when there is no row. DBNull.ToString() is also
		/// "", so "select max(id)" on an empty table returns "". Unlike the other query methods,
		/// failures are logged and not rethrown: the loop ends with retry false and "" is returned.
		/// </summary>
		public string ExecuteScalar(string sql) {
			LogWriter.Info("ExecuteScalar[" + sql + "]");
			int retries = 0;
			bool retry = true;
			while(retry) {
				if(retries > 0) {
					LogWriter.Warn(string.Format("Retrying [{0}] times Scalar [{1}]", retries, sql));
				}
				try {
					retry = false;
					lock(DatabaseConnection) {
						SqliteCommand command = new SqliteCommand(sql, DatabaseConnection);
						if(_activeTransaction != null) {
							command.Transaction = _activeTransaction;
						}
						command.CommandText = sql;
						object resultObj = command.ExecuteScalar();
						command.Dispose();
						if(resultObj != null) {
							LogWriter.Info("Result [" + resultObj + "]");
							return resultObj.ToString();
						}
					}
				} catch(Exception e) {
					if(CheckExceptionForCorruptImage(e) && retries < 1) {
						LogWriter.Error(string.Format("Corrupt Database File found while executing Scalar [{0}]", sql));
						TryFixDatabase();
						retries++;
						retry = true;
					} else {
						if (e is SqliteException && ((SqliteException)e).ErrorCode == SQLiteErrorCode.Corrupt) {
							HandleCorruption(e);
						}
						LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, string.Format("Failed executing Scalar [{0}]", sql)));
					}
				}
			}

			LogWriter.Info("Result [NULL]");
			return "";
		}

		/// <summary>
		/// Unlike ExecuteScalar, failures other than the single corruption retry are rethrown. A
		/// null result returns "", and DBNull also ends up as "" through ToString.
		/// </summary>
		public string ExecutePreparedScalar(string key, Dictionary<string, object> parameters) {
			LogWriter.Info(string.Format("ExecutePreparedScalar[{0}][{1}]", key, _preparedStatements[key].CommandText));
			LogParameters(parameters);
			lock(DatabaseConnection) {
				AddParametersToCommand(key, parameters);

				if(_activeTransaction != null) {
					_preparedStatements[key].Transaction = _activeTransaction;
				}

				object resultObj = null;
				int retries = 0;
				bool retry = true;
				while(retry) {
					if(retries > 0) {
						LogWriter.Warn(string.Format("Retrying [{0}] times PreparedScalar [{1}][{2}]", retries, key, _preparedStatements[key].CommandText));
					}
					try {
						retry = false;
						resultObj = _preparedStatements[key].ExecuteScalar();
					} catch(Exception e) {
						if(CheckExceptionForCorruptImage(e) && retries < 1) {
							LogWriter.Error(string.Format("Corrupt Database File found while executing PreparedScalar [{0}][{1}]", key, _preparedStatements[key].CommandText));
							TryFixDatabase();
							retries++;
							retry = true;
						} else {
							throw;
						}
					}
				}

				if(resultObj != null) {
					LogWriter.Info("Result [" + resultObj + "]");
					return resultObj.ToString();
				}
				LogWriter.Info("Result [NULL]");
				return "";
			}
		}

		/// <summary>
		/// The command is created and prepared before the key is checked. When the key already
		/// exists, the new command is not stored and the existing one stays in use. Two separate
		/// locks are used: the connection lock guards preparing and the dictionary lock guards
		/// insertion.
		/// </summary>
		public void PrepareStatement(string key, string sql) {
			SqliteCommand preparedStatement;
			lock(DatabaseConnection) {
				preparedStatement = new SqliteCommand(sql, DatabaseConnection);
				preparedStatement.Prepare();
			}
			lock(_preparedStatements) {
				if(!_preparedStatements.ContainsKey(key)) {
					try {
						_preparedStatements.Add(key, preparedStatement);
					} catch(Exception e) {
						LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Exception has occurred within PrepareStatement([" + key + "][" + sql + "]) at _preparedStatements.Add"));
					}

					try {
						LogWriter.Info("Prepared Statement[" + key + "][" + sql + "]");
					} catch(SqliteException e) {
						if(e.ErrorCode == SQLiteErrorCode.Corrupt) {
							HandleCorruption(e);
						} else {
							LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e));
						}
					} catch(Exception e) {
						LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Exception has occurred within PrepareStatement([" + key + "][" + sql + "]) at LogWriter.Info"));
					}

				} else {
					LogWriter.Warn("Prepared statement [" + key + "][" + sql + "] already exists");
				}
			}
		}

		/// <summary>
		/// Behaves like GetDataTableViaPrepared but without logging the parameters or the SQL text.
		/// Non-SQLite errors are logged with only their message.
		/// </summary>
		public DataTable GetPreparedDataTable(string key, Dictionary<string, object> parameters) {
			LogWriter.Info("GetPreparedDataTable[" + key + "]");
			DataTable dt = new DataTable();

			try {
				lock(DatabaseConnection) {
					AddParametersToCommand(key, parameters);
					if(_activeTransaction != null) {
						_preparedStatements[key].Transaction = _activeTransaction;
					}
					FillDatatable(_preparedStatements[key], dt);
				}
			} catch(SqliteException e) {
				if(e.ErrorCode == SQLiteErrorCode.Corrupt) {
					HandleCorruption(e);
				} else {
					LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e));
				}
				throw;
			} catch(Exception e) {
				LogWriter.Error("Exception raised [" + e.Message + "]");
				throw;
			}
			LogWriter.Info("Rows Returned[" + dt.Rows.Count + "]");
			return dt;
		}

		/// <summary>
		/// Each command is disposed before it is removed. Keys that are not present only produce a
		/// warning, so clearing twice does no harm.
		/// </summary>
		public void ClearPreparedStatements(string[] statementKeysToClear) {
			foreach(string key in statementKeysToClear) {
				lock(_preparedStatements) {
					if(_preparedStatements.ContainsKey(key)) {
						_preparedStatements[key].Dispose();
						_preparedStatements.Remove(key);
						LogWriter.Info("Cleared prepared statement [" + key + "]");
					} else {
						LogWriter.Warn("Cannot clear prepared statement [" + key + "] as it doesn't exist");
					}
				}
			}
		}

		private void AddParametersToCommand(string key, Dictionary<string, object> parameters) {
			_preparedStatements[key].Parameters.Clear();
			foreach(KeyValuePair<string, object> param in parameters) {
				_preparedStatements[key].Parameters.AddWithValue("@" + param.Key, param.Value);
			}
		}

		/// <summary>
		/// tableName and where are inserted into the SQL unchanged. Delete("items", "id=3") runs
		/// "delete from items where id=3;", so string values in where need EscapeStringForDb and
		/// quoting by the caller.
		/// </summary>
		public bool Delete(string tableName, string where) {
			LogWriter.Info("Delete[" + tableName + "][" + where + "]");

			bool success = true;
			try {
				// ExecuteNonQuery logs its own failures and rethrows them, so these handlers see
				// them too. success is false when the delete itself fails.
				ExecuteNonQuery(string.Format("delete from {0} where {1};", tableName, where));
			} catch(SqliteException e) {
				if (e.ErrorCode == SQLiteErrorCode.Corrupt) {
					HandleCorruption(e);
				} else {
					LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e));
				}
				success = false;
			} catch(Exception e) {
				LogWriter.Error(e.Message);
				success = false;
			}

			LogWriter.Info("Result [" + success + "]");
			return success;
		}

		/// <summary>
		/// Table names come from SQLITE_MASTER, and each table is emptied but not dropped.
		/// ClearTable's false result is not checked, so the return value reflects only whether the
		/// table listing query succeeded.
		/// </summary>
		public bool ClearDb() {
			LogWriter.Info("ClearDB");
			try {
				DataTable existingTables = GetDataTable("select NAME from SQLITE_MASTER where type='table' order by NAME;");

				foreach(DataRow row in existingTables.Rows) {
					ClearTable(row["NAME"].ToString());
				}

				return true;
			} catch(SqliteException e) {
				if (e.ErrorCode == SQLiteErrorCode.Corrupt) {
					HandleCorruption(e);
				} else {
					LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e));
				}
				return false;
			} catch {
				return false;
			}
		}

		/// <summary>
		/// Removes every row and keeps the table. Failures are logged when they are
		/// SqliteExceptions and become false rather than an exception.
		/// </summary>
		public bool ClearTable(string table) {
			LogWriter.Info("ClearTable[" + table + "]");
			try {
				ExecuteNonQuery(string.Format("delete from {0};", table));
				return true;
			} catch(SqliteException e) {
				if (e.ErrorCode == SQLiteErrorCode.Corrupt) {
					HandleCorruption(e);
				} else {
					LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e));
				}
				return false;
			}catch {
				return false;
			}
		}

		/// <summary>
		/// Each item is quoted and escaped, then joined with commas for use inside an IN (...)
		/// clause. For example, ["a", "O'Neil"] gives 'a','O''Neil', and an empty array gives "".
		/// </summary>
		public static string BuildStringListForDb(string[] stringList) {
			string resultString = "";
			for(int i = 0; i < stringList.Length; i++) {
				if(i > 0) {
					resultString += ",";
				}
				resultString = resultString + "'" + EscapeStringForDb(stringList[i]) + "'";
			}

			return resultString;
		}

		/// <summary>
		/// Uses each enum value's name from ToString, so the stored column must hold names rather
		/// than numbers.
		/// </summary>
		public static string BuildStringListForDb(List<Enum> list) {
			return BuildStringListForDb((from s in list select s.ToString()).ToArray());
		}

		/// <summary>
		/// Doubles each single quote, which is SQLite's escape inside a quoted literal; a null
		/// argument throws NullReferenceException.
		/// </summary>
		public static string EscapeStringForDb(string stringToEscape) {
			return stringToEscape.Replace("'", "''");
		}

		/// <summary>
		/// The separators are quoted literals and HH is 24-hour, so the output is always digits in
		/// yyyy-MM-dd HH:mm:ss form whatever the current culture's separators are.
		/// </summary>
		public static string DateTimeToStringForDB(DateTime dateTimeToConvert) {
			return dateTimeToConvert.ToString("yyyy'-'MM'-'dd HH':'mm':'ss");
		}

		/// <summary>
		/// The first query finds the smallest positive value v whose predecessor v-1 is absent and
		/// returns v-1. With ids {0,1,2,5} it returns 4; with {1,2,3} it returns 0. With no such
		/// gap, as in {0,1,2}, it yields "" and max+1 gives 3. An empty table, or any ExecuteScalar
		/// failure (which also returns ""), returns 0.
		/// </summary>
		public int GetNextId(string table, string column) {
			string idString = ExecuteScalar("select min(" + column + ")-1 from " + table + " where (" + column + "-1) not in (select " + column + " from " + table + ") and " + column + " > 0;");

			if(idString != null && !idString.Equals("")) {
				return int.Parse(idString, CultureInfo.InvariantCulture);
			}

			string maxIdString = ExecuteScalar("select max(" + column + ")+1 from " + table + ";");

			if(maxIdString != null && !maxIdString.Equals("")) {
				return int.Parse(maxIdString, CultureInfo.InvariantCulture);
			}

			return 0;
		}

		/// <summary>
		/// Null and DBNull map to 0. Other values go through Convert.ToInt32, which throws on
		/// overflow or on unconvertible strings.
		/// </summary>
		public static int SafeCastToInt(object objectToCast) {
			if(objectToCast != null && !(objectToCast is DBNull)) {
				return Convert.ToInt32(objectToCast);
			}

			return 0;
		}

		/// <summary>
		/// Null and DBNull map to null. Any non-string value throws InvalidCastException from the
		/// direct cast.
		/// </summary>
		public static string SafeCastToString(object objectToCast) {
			if(objectToCast != null && !(objectToCast is DBNull)) {
				return (string)objectToCast;
			}

			return null;
		}

		/// <summary>
		/// DateTime.MinValue stands for null or DBNull. Any value that is not already a DateTime
		/// throws InvalidCastException.
		/// </summary>
		public static DateTime SafeCastToDateTime(object objectToCast) {
			if(objectToCast != null && !(objectToCast is DBNull)) {
				return (DateTime)objectToCast;
			}

			return DateTime.MinValue;
		}

		/// <summary>
		/// bool is returned as is, long is true only when above 0, and a string goes through
		/// bool.Parse, which throws FormatException for anything but true or false in any case.
		/// Other types, including an Int32 of 1, return false.
		/// </summary>
		public static bool SafeCastToBoolean(object objectToCast) {
			if(objectToCast != null && !(objectToCast is DBNull)) {
				string objectString = objectToCast.ToString();

				if(objectToCast is bool) {
					return (bool)objectToCast;
				} else if(objectToCast is long) {
					if((long)objectToCast > 0) {
						return true;
					}
					return false;
				} else if(objectToCast is string) {
					return bool.Parse(objectString);
				}
			}

			return false;
		}
	}
}
