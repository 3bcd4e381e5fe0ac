/*
 * Wraps the ODBC driver manager in odbc32.dll through P/Invoke, so the provider can connect to a
 * data source, run SQL or catalog queries and copy the results into DataTable objects. Connection
 * owns an environment handle and a connection handle. Connect allocates them in that order and
 * Disconnect frees them in reverse. Connection hands out Cursor objects, each owning one statement
 * handle. A Cursor opens a result with one of its Open methods; Fetch then describes the columns,
 * binds one unmanaged buffer per column through ColDesc, fetches row by row and turns each buffer
 * into a DataRow value. Failed calls become ODBCException carrying the text GetErrors collects
 * from the ODBC diagnostic records.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Text;
using System.Runtime.InteropServices;

#pragma warning disable 675, 649, 169

namespace ZalnoNo.XmlaProvider.ODBC {
	/// <summary>
	/// Holds the native declarations and shared helpers; the nested public types are ODBCException,
	/// Cursor and Connection.
	/// </summary>
	class ODBC32 {
		/// <summary>
		/// Thrown for failed ODBC calls in this class; the message is the diagnostic text from
		/// GetErrors, "Invalid Handle", or the default Exception message when the driver left no
		/// record.
		/// </summary>
		public class ODBCException : Exception {
			public ODBCException() : base() {
			}
			public ODBCException(string m) : base(m) {
			}
		}


		// ODBC constants
		const short SQL_NTS = -3;
		/// <summary>
		/// Keeps SQLDriverConnectW from opening a dialog, so an incomplete connection string fails
		/// instead of prompting. SQL_NTS, just above, tells each call that a string ends at its
		/// null terminator.
		/// </summary>
		const short SQL_DRIVER_NOPROMPT = 0;
		/// <summary>
		/// Set on the environment in Connect before the connection handle is allocated, because the
		/// driver manager needs a declared ODBC version first.
		/// </summary>
		const int SQL_ATTR_ODBC_VERSION = 200;
		const int SQL_OV_ODBC3 = 3;
		/// <summary>
		/// Standard SQLGetInfo info types; text values go through GetInfoString and the name-length
		/// limits through GetInfoUShort.
		/// </summary>
		const ushort SQL_DBMS_NAME = 17;
		const ushort SQL_IDENTIFIER_QUOTE_CHAR = 29;
		const ushort SQL_MAX_COLUMN_NAME_LEN = 30;
		const ushort SQL_MAX_SCHEMA_NAME_LEN = 32;
		const ushort SQL_MAX_CATALOG_NAME_LEN = 34;
		const ushort SQL_MAX_TABLE_NAME_LEN = 35;
		const ushort SQL_CATALOG_NAME_SEPARATOR = 41;
		const ushort SQL_SCHEMA_USAGE = 91;
		const ushort SQL_CATALOG_USAGE = 92;
		const ushort SQL_CATALOG_NAME = 10003;


		// ODBC enums
		enum SQLRETURN : short {
			/// <summary>
			/// SUCCESS_WITH_INFO still means the call worked but left warnings; NO_DATA marks the
			/// end of a result or of the diagnostic records.
			/// </summary>
			ERROR = -1,
			INVALID_HANDLE = -2,
			SUCCESS = 0,
			SUCCESS_WITH_INFO = 1,
			NO_DATA = 100
		}

		/// <summary>
		/// Handle kinds for allocation, freeing and diagnostics; ENV is the parent of DBC, which is
		/// the parent of STMT.
		/// </summary>
		enum SQL_HANDLE : short {
			ENV = 1,
			DBC = 2,
			STMT = 3,
			DESC = 4
		}

		enum SQL_TYPE : short {
			/// <summary>
			/// Data types as SQLDescribeColW reports them; ColDesc.Bind switches on these, and any
			/// code it does not name falls into its wide-string case.
			/// </summary>
			UNASSIGNED = 32767,
			BIGINT = -5,
			BINARY = -2,
			BIT = -7,
			CHAR = 1,
			DATE = 9,
			DECIMAL = 3,
			DOUBLE = 8,
			GUID = -11,
			INTEGER = 4,
			INTERVAL_DAY = 103,
			INTERVAL_DAY_TO_HOUR = 108,
			INTERVAL_DAY_TO_MINUTE = 109,
			INTERVAL_DAY_TO_SECOND = 110,
			INTERVAL_HOUR = 104,
			INTERVAL_HOUR_TO_MINUTE = 111,
			INTERVAL_HOUR_TO_SECOND = 112,
			INTERVAL_MINUTE = 105,
			INTERVAL_MINUTE_TO_SECOND = 113,
			INTERVAL_MONTH = 102,
			INTERVAL_SECOND = 106,
			INTERVAL_YEAR = 101,
			INTERVAL_YEAR_TO_MONTH = 107,
			LONGVARBINARY = -4,
			LONGVARCHAR = -1,
			NUMERIC = 2,
			REAL = 7,
			SMALLINT = 5,
			TIME = 10,
			TIMESTAMP = 11,
			TINYINT = -6,
			TYPE_DATE = 91,
			TYPE_TIME = 92,
			TYPE_TIMESTAMP = 93,
			VARBINARY = -3,
			VARCHAR = 12,
			WCHAR = -8,
			WLONGVARCHAR = -10,
			WVARCHAR = -9
		}

		enum C_TYPE : short {
			/// <summary>
			/// Target buffer types for SQLBindCol; TCHAR and CHAR share the value 1, so they name
			/// the same type.
			/// </summary>
			UNASSIGNED = 32767,
			BINARY = -2,
			BIT = -7,
			BOOKMARK = -18,
			CHAR = 1,
			DATE = 9,
			DEFAULT = 99,
			DOUBLE = 8,
			FLOAT = 7,
			GUID = -11,
			INTERVAL_DAY = 103,
			INTERVAL_DAY_TO_HOUR = 108,
			INTERVAL_DAY_TO_MINUTE = 109,
			INTERVAL_DAY_TO_SECOND = 110,
			INTERVAL_HOUR = 104,
			INTERVAL_HOUR_TO_MINUTE = 111,
			INTERVAL_HOUR_TO_SECOND = 112,
			INTERVAL_MINUTE = 105,
			INTERVAL_MINUTE_TO_SECOND = 113,
			INTERVAL_MONTH = 102,
			INTERVAL_SECOND = 106,
			INTERVAL_YEAR = 101,
			INTERVAL_YEAR_TO_MONTH = 107,
			LONG = 4,
			NUMERIC = 2,
			SBIGINT = -25, // (-20     // SIGNED BIGINT)
			SHORT = 5,
			SLONG = -16, //(SQL_C_LONG+SQL_SIGNED_OFFSET)     // SIGNED LONG
			SSHORT = -15, //(SQL_C_SHORT+SQL_SIGNED_OFFSET)     // SIGNED SHORT
			STINYINT = -26, //(SQL_C_TINYINT+SQL_SIGNED_OFFSET)     // SIGNED TINYINT
			TCHAR = 1,
			TIME = 10,
			TIMESTAMP = 11,
			TINYINT = -6,
			TYPE_DATE = 91,
			TYPE_TIME = 92,
			TYPE_TIMESTAMP = 93,
			UBIGINT = -27, //(-20     // UNSIGNED SIGNED BIGINT)
			ULONG = -18, //SQL_C_LONG+SQL_UNSIGNED_OFFSET)    // UNSIGNED LONG
			USHORT = -17, //(SQL_C_SHORT+SQL_UNSIGNED_OFFSET)    // UNSIGNED SHORT
			UTINYINT = -28, //(SQL_C_TINYINT+SQL_UNSIGNED_OFFSET)    // UNSIGNED TINYINT
			WCHAR = -8
		}


		// DLL imports
		[DllImport("odbc32.dll")]
		static extern SQLRETURN SQLAllocHandle(
		   [In] SQL_HANDLE HandleType,
		   [In] IntPtr InputHandle,
		   [Out] out IntPtr OutputHandle
		   );

		/// <summary>
		/// StrLen_or_Ind points at a pointer-sized length or indicator that the driver writes on
		/// every fetch; both buffers must stay allocated while the binding is in use.
		/// </summary>
		[DllImport("odbc32.dll")]
		static extern SQLRETURN SQLBindCol(
		   [In] IntPtr StatementHandle,
		   [In] ushort ColumnNumber,
		   [In] short TargetType,
		   [In] IntPtr TargetValue,
		   [In] int BufferLength,
		   [In] IntPtr StrLen_or_Ind
		   );

		[DllImport("odbc32.dll")]
		static extern SQLRETURN SQLCloseCursor(
		   [In] IntPtr StatementHandle
		   );

		/// <summary>
		/// Strings are marshalled as UTF-16 pointers, and a null string becomes a null pointer.
		/// </summary>
		[DllImport("odbc32.dll", EntryPoint = "SQLColumnsW")]
		static extern SQLRETURN SQLColumnsW(
		   [In] IntPtr StatementHandle,
		   [In, MarshalAs(UnmanagedType.LPWStr)] string CatalogName,
		   [In] short NameLength1,
		   [In, MarshalAs(UnmanagedType.LPWStr)] string SchemaName,
		   [In] short NameLength2,
		   [In, MarshalAs(UnmanagedType.LPWStr)] string TableName,
		   [In] short NameLength3,
		   [In, MarshalAs(UnmanagedType.LPWStr)] string ColumnName,
		   [In] short NameLength4
		   );

		/// <summary>
		/// ColumnSize is pointer-sized, matching the native unsigned length type in both 32- and
		/// 64-bit processes.
		/// </summary>
		[DllImport("odbc32.dll", CharSet = CharSet.Unicode)]
		static extern SQLRETURN SQLDescribeColW(
		   [In] IntPtr StatementHandle,
		   [In] ushort ColumnNumber,
		   [Out] StringBuilder ColumnName,
		   [In] short BufferLength,
		   [Out] out short NameLength,
		   [Out] out short DataType,
		   [Out] out UIntPtr ColumnSize,
		   [Out] out short DecimalDigits,
		   [Out] out short Nullable
		   );

		[DllImport("odbc32.dll")]
		static extern SQLRETURN SQLDisconnect(
		   [In] IntPtr ConnectionHandle
		   );

		/// <summary>
		/// OutConnectionString is a null pointer with length 0, so the completed connection string
		/// is not returned; StringLength2 still receives its length.
		/// </summary>
		[DllImport("odbc32.dll", EntryPoint = "SQLDriverConnectW")]
		static extern SQLRETURN SQLDriverConnectW(
		   [In] IntPtr ConnectionHandle,
		   [In] IntPtr WindowHandle,
		   [In, MarshalAs(UnmanagedType.LPWStr)] string InConnectionString,
		   [In] short StringLength1,
		   [In] IntPtr OutConnectionString,
		   [In] short BufferLength,
		   [Out] out short StringLength2,
		   [In] short DriverCompletion
		   );

		[DllImport("odbc32.dll", CharSet = CharSet.Unicode)]
		static extern SQLRETURN SQLExecDirectW(
		   [In] IntPtr StatementHandle,
		   [In, MarshalAs(UnmanagedType.LPWStr)] string StatementText,
		   [In] int TextLength
		   );

		[DllImport("odbc32.dll")]
		static extern SQLRETURN SQLExecute(
		   [In] IntPtr StatementHandle
		   );

		[DllImport("odbc32.dll")]
		static extern SQLRETURN SQLFetch(
		   [In] IntPtr StatementHandle
		   );

		[DllImport("odbc32.dll", CharSet = CharSet.Unicode)]
		static extern SQLRETURN SQLForeignKeysW(
		   [In] IntPtr StatementHandle,
		   [In, MarshalAs(UnmanagedType.LPWStr)] string PKCatalogName,
		   [In] short NameLength1,
		   [In, MarshalAs(UnmanagedType.LPWStr)] string PKSchemaName,
		   [In] short NameLength2,
		   [In, MarshalAs(UnmanagedType.LPWStr)] string PKTableName,
		   [In] short NameLength3,
		   [In, MarshalAs(UnmanagedType.LPWStr)] string FKCatalogName,
		   [In] short NameLength4,
		   [In, MarshalAs(UnmanagedType.LPWStr)] string FKSchemaName,
		   [In] short NameLength5,
		   [In, MarshalAs(UnmanagedType.LPWStr)] string FKTableName,
		   [In] short NameLength6
		   );

		[DllImport("odbc32.dll")]
		static extern SQLRETURN SQLFreeHandle(
		   [In] SQL_HANDLE HandleType,
		   [In] IntPtr Handle
		   );

		/// <summary>
		/// sqlState receives the five-character state plus terminator; TextLength reports the full
		/// message length, so a truncated message can be read again with a larger buffer.
		/// </summary>
		[DllImport("odbc32.dll", CharSet = CharSet.Unicode)]
		static extern SQLRETURN SQLGetDiagRecW(
		   [In] SQL_HANDLE HandleType,
		   [In] IntPtr Handle,
		   [In] short RecNumber,
		   [Out] StringBuilder sqlState,
		   [Out] out int  NativeError,
		   [Out] StringBuilder MessageText,
		   [In] short BufferLength,
		   [Out] out short TextLength
		   );

		/// <summary>
		/// Three overloads of one entry point differ only in how InfoValue is marshalled: a text
		/// buffer, a 16-bit integer or a 32-bit integer.
		/// </summary>
		[DllImport("odbc32.dll", CharSet = CharSet.Unicode)]
		static extern SQLRETURN SQLGetInfoW(
		   [In] IntPtr ConnectionHandle,
		   [In] ushort InfoType,
		   [Out] StringBuilder InfoValue,
		   [In] short BufferLength,
		   [Out] out short StringLength
		   );

		[DllImport("odbc32.dll")]
		static extern SQLRETURN SQLGetInfoW(
		   [In] IntPtr ConnectionHandle,
		   [In] ushort InfoType,
		   [Out] out ushort InfoValue,
		   [In] short BufferLength,
		   [Out] out short StringLength
		   );

		[DllImport("odbc32.dll")]
		static extern SQLRETURN SQLGetInfoW(
		   [In] IntPtr ConnectionHandle,
		   [In] ushort InfoType,
		   [Out] out uint InfoValue,
		   [In] short BufferLength,
		   [Out] out short StringLength
		   );

		[DllImport("odbc32.dll")]
		static extern SQLRETURN SQLNumResultCols(
		   [In] IntPtr StatementHandle,
		   [Out] out short ColumnCount
		   );

		[DllImport("odbc32.dll", CharSet = CharSet.Unicode)]
		static extern SQLRETURN SQLPrepareW(
		   [In] IntPtr StatementHandle,
		   [In, MarshalAs(UnmanagedType.LPWStr)] string StatementText,
		   [In] int TextLength
		   );

		[DllImport("odbc32.dll", CharSet = CharSet.Unicode)]
		static extern SQLRETURN SQLPrimaryKeysW(
		   [In] IntPtr StatementHandle,
		   [In, MarshalAs(UnmanagedType.LPWStr)] string CatalogName,
		   [In] short NameLength1,
		   [In, MarshalAs(UnmanagedType.LPWStr)] string SchemaName,
		   [In] short NameLength2,
		   [In, MarshalAs(UnmanagedType.LPWStr)] string TableName,
		   [In] short NameLength3
		   );

		/// <summary>
		/// For integer attributes the value itself travels in the pointer argument.
		/// </summary>
		[DllImport("odbc32.dll")]
		static extern SQLRETURN SQLSetEnvAttr(
		   [In] IntPtr EnvironmentHandle,
		   [In] int Attribute,
		   [In] IntPtr Value,
		   [In] int StringLength
		   );

		[DllImport("odbc32.dll", CharSet = CharSet.Unicode)]
		static extern SQLRETURN SQLStatisticsW(
		   [In] IntPtr StatementHandle,
		   [In, MarshalAs(UnmanagedType.LPWStr)] string CatalogName,
		   [In] short NameLength1,
		   [In, MarshalAs(UnmanagedType.LPWStr)] string SchemaName,
		   [In] short NameLen2,
		   [In, MarshalAs(UnmanagedType.LPWStr)] string TableName,
		   [In] short NameLength3,
		   [In] short Unique,
		   [In] short Reserved
		   );

		/// <summary>
		/// A null argument, such as the table type in OpenCatalogs, becomes a null pointer.
		/// </summary>
		[DllImport("odbc32.dll")]
		static extern SQLRETURN SQLTablesW(
		   [In] IntPtr StatementHandle,
		   [In, MarshalAs(UnmanagedType.LPWStr)] string CatalogName,
		   [In] short NameLen1,
		   [In, MarshalAs(UnmanagedType.LPWStr)] string SchemaName,
		   [In] short NameLen2,
		   [In, MarshalAs(UnmanagedType.LPWStr)] string TableName,
		   [In] short NameLen3,
		   [In, MarshalAs(UnmanagedType.LPWStr)] string TableType,
		   [In] short NameLen4
		   );


		// Errors
		static string GetErrors(SQL_HANDLE handleType, IntPtr handle) {
			// Reads diagnostic records from number 1 upward until NO_DATA or an unexpected return.
			// It formats each as "message (sqlState=..., nativeError=...)" and joins them with
			// newlines. The result is null when the first record already yields nothing.
			const int bufferSize = 512;
			var messageText = new StringBuilder(bufferSize);
			var sqlState = new StringBuilder(6);
			string result = null;

			for (short rec = 1; ; rec++) {
				short textLength;
				int nativeError;

				// BufferLength is in characters and comes from the builder's capacity, so it
				// follows the builder after a retry.
				var r = SQLGetDiagRecW(handleType, handle, rec, sqlState, out nativeError, messageText, (short)messageText.Capacity, out textLength);
				if (r == SQLRETURN.NO_DATA)
					break;
				else if (r == SQLRETURN.SUCCESS) {
					messageText.Length = textLength;
					var m = string.Format("{0} (sqlState={1}, nativeError={2})", messageText.ToString(), sqlState.ToString(), nativeError);
					if (result == null)
						result = m;
					else
						result += "\n" + m;
				}
				// Perhaps MessageText is wrong.  Try to allocate more space.
				else if (r == SQLRETURN.SUCCESS_WITH_INFO) {
					// The message was truncated, and textLength holds its full length. The
					// capacity grows to at least that plus one for the terminator. rec-- cancels
					// the loop's increment, so the same record is read again; a 700-character
					// message against capacity 512 is retried with room for at least 701.
					messageText.EnsureCapacity(textLength + 1);
					rec--;
				}
				// The vendor specific DLL returned an unexpected error
				else
					break;
			}
			return result;
		}

		/// <summary>
		/// ERROR throws with the statement's diagnostics and INVALID_HANDLE with a fixed message.
		/// Every other code, including SUCCESS_WITH_INFO and NO_DATA, returns without reading
		/// diagnostics.
		/// </summary>
		static void CheckStmt(IntPtr hstmt, SQLRETURN hr) {
			switch (hr) {
				case SQLRETURN.ERROR:
					var msg = GetErrors(SQL_HANDLE.STMT, hstmt);
					if (msg != null)
						throw new ODBCException(msg);
					throw new ODBCException();

				case SQLRETURN.INVALID_HANDLE:
					throw new ODBCException("Invalid Handle");
			}
		}


		// Structures missing in .Net
		[StructLayout(LayoutKind.Sequential)]
		class ODBCTimestamp {
			/// <summary>
			/// Field order and sizes define the unmanaged layout. Bind sizes the buffer with
			/// Marshal.SizeOf of this class and CopyOut reads it with PtrToStructure, so both
			/// follow any change here.
			/// </summary>
			public short Year;
			public ushort Month;
			public ushort Day;
			public ushort Hour;
			public ushort Minute;
			public ushort Second;
			public ulong Fraction;
		}


		/// <summary>
		/// Describes one result column. It owns the column's unmanaged value buffer and length
		/// indicator from Bind until Dispose, and CopyOut turns the current row's buffer into a
		/// DataRow value.
		/// </summary>
		class ColDesc : IDisposable {
			ushort _colNo;
			string _name;
			SQL_TYPE _sqlType;
			int _columnSize;
			DataColumn _dataColumn;
			IntPtr _hMem;
			IntPtr _hInd;
			bool _bound;

			enum Conversion {
				StringUni,
				Int32,
				Int64,
				Int16,
				Int8,
				Double,
				Timestamp,
				StringAnsi,
				Bytes
			}
			/// <summary>
			/// Set in Bind together with the C buffer type and used by CopyOut to read the buffer,
			/// so the two must describe the same bytes.
			/// </summary>
			Conversion _conversion;


			public ColDesc(ushort colNo, string columnName, short sqlType, uint columnSize) {
				_colNo = colNo;
				_name = columnName;
				_sqlType = (SQL_TYPE)sqlType;
				// The driver's size arrives as uint, so sizes above int.MaxValue wrap to negative
				// here; Bind then clamps them.
				_columnSize = (int)columnSize;
			}

			/// <summary>
			/// Call once the statement has a result and before the first SQLFetch. The column is
			/// looked up in table by name and added only if missing. An existing column keeps its
			/// DataType, and two result columns with the same name fill the same DataColumn.
			/// </summary>
			public SQLRETURN Bind(IntPtr hstmt, DataTable table) {
				//check for unlimited columnsize: pretend its 65536 bytes ?
				if (_columnSize < 0 || _columnSize > 65536)
					_columnSize = 65536;

				// After the clamp the size lies within 0..65536; 4294967295 reported by the driver
				// becomes -1 in the constructor and 65536 here, while 0 is kept.
				SQLRETURN r;
				Type lType;
				C_TYPE cType;
				int bufferSize;
				switch (_sqlType) {
					case SQL_TYPE.LONGVARCHAR:
					case SQL_TYPE.CHAR:
					case SQL_TYPE.VARCHAR:
						// One byte more for the null terminator, so VARCHAR(50) gets 51 bytes.
						bufferSize = _columnSize + 1;
						cType = C_TYPE.CHAR;
						lType = typeof(string);
						_conversion = Conversion.StringAnsi;
						break;

					case SQL_TYPE.WLONGVARCHAR:
					case SQL_TYPE.WVARCHAR:
					case SQL_TYPE.WCHAR:
						// Two bytes per character plus a two-byte terminator, so NVARCHAR(50) gets
						// 102 bytes.
						bufferSize = 2 * (_columnSize + 1);
						cType = C_TYPE.WCHAR;
						lType = typeof(string);
						_conversion = Conversion.StringUni;
						break;

					case SQL_TYPE.LONGVARBINARY:
					case SQL_TYPE.VARBINARY:
					case SQL_TYPE.BINARY:
						// CopyOut copies at most _columnSize + 1 bytes, which is exactly this
						// buffer.
						bufferSize = _columnSize + 1;
						cType = C_TYPE.BINARY;
						lType = typeof(Byte[]);
						_conversion = Conversion.Bytes;
						break;

					case SQL_TYPE.BIGINT:
						bufferSize = 8;
						cType = C_TYPE.SBIGINT;
						lType = typeof(Int64);
						_conversion = Conversion.Int64;
						break;

					case SQL_TYPE.INTEGER:
						bufferSize = 8;
						cType = C_TYPE.LONG;
						lType = typeof(Int32);
						_conversion = Conversion.Int32;
						break;

					case SQL_TYPE.SMALLINT:
						bufferSize = 2;
						cType = C_TYPE.SHORT;
						lType = typeof(Int16);
						_conversion = Conversion.Int16;
						break;

					case SQL_TYPE.TINYINT:
						bufferSize = 1;
						cType = C_TYPE.TINYINT;
						lType = typeof(Byte);
						_conversion = Conversion.Int8;
						break;

					case SQL_TYPE.REAL:
					case SQL_TYPE.DOUBLE:
						bufferSize = 8;
						cType = C_TYPE.DOUBLE;
						lType = typeof(Double);
						_conversion = Conversion.Double;
						break;

					// use the string internaly
					case SQL_TYPE.NUMERIC:
					case SQL_TYPE.DECIMAL:
						// Fetched as UTF-16 text, so 128 bytes hold up to 63 characters plus the
						// terminator, and the DataTable column is a string rather than a decimal.
						bufferSize = 128;
						cType = C_TYPE.WCHAR;
						lType = typeof(string);
						_conversion = Conversion.StringUni;
						break;

					case SQL_TYPE.TYPE_DATE:
					case SQL_TYPE.TYPE_TIME:
					case SQL_TYPE.TYPE_TIMESTAMP:
						// DATE, TIME and TIMESTAMP columns are all fetched into the timestamp
						// structure and stored as DateTime.
						bufferSize = Marshal.SizeOf(typeof(ODBCTimestamp));
						cType = C_TYPE.TYPE_TIMESTAMP;
						lType = typeof(DateTime);
						_conversion = Conversion.Timestamp;
						break;

					// workaround for driver bugs
					default:
						// All other codes, such as BIT, GUID, the interval types and the older
						// DATE/TIME/TIMESTAMP codes 9 to 11, are fetched as up to 63 UTF-16
						// characters and stored as strings.
						bufferSize = 128;
						cType = C_TYPE.WCHAR;
						lType = typeof(string);
						_conversion = Conversion.StringUni;
						break;
				}

				// Eight bytes because CopyOut reads the indicator with ReadIntPtr, which is eight
				// bytes wide in a 64-bit process.
				_hInd = Marshal.AllocHGlobal(8);
				_hMem = Marshal.AllocHGlobal(bufferSize);

				// The buffers are allocated before binding and kept even if the bind fails, so
				// Dispose must still run; Fetch ensures this in its finally block.
				r = SQLBindCol(hstmt, _colNo, (short)cType, _hMem, bufferSize, _hInd);

				if (r == SQLRETURN.SUCCESS || r == SQLRETURN.SUCCESS_WITH_INFO) {
					_dataColumn = table.Columns[_name];
					if (_dataColumn == null) {
						_dataColumn = new DataColumn(_name);
						_dataColumn.DataType = lType;
						table.Columns.Add(_dataColumn);
					}
					// Only a bound column is copied out; after a failed bind, CopyOut leaves the
					// row untouched.
					_bound = true;
				}

				return r;
			}

			/// <summary>
			/// Reads what SQLFetch last wrote into this column's buffer, so it must run after each
			/// successful fetch and before the next one.
			/// </summary>
			public void CopyOut(DataRow row) {
				if (!_bound)
					return;

				object nvalue = DBNull.Value;
				// The driver writes -1 (SQL_NULL_DATA) for NULL, which leaves nvalue as DBNull;
				// any other value is the data length, and _conversion decides how the buffer is
				// read.
				int len = Marshal.ReadIntPtr(_hInd).ToInt32();
				if (len != -1) {
					switch (_conversion) {
						case Conversion.StringUni:
							// Character data is null-terminated by the driver, so a value longer
							// than the buffer arrives truncated to what fits.
							nvalue = Marshal.PtrToStringUni(_hMem);
							break;

						case Conversion.StringAnsi:
							nvalue = Marshal.PtrToStringAnsi(_hMem);
							break;

						case Conversion.Bytes:
							// The indicator holds the value's whole length; a value that was
							// truncated has only the buffer's bytes, so no more are copied.
							var bytes = new Byte[Math.Min(len, _columnSize + 1)];
							// For a VARBINARY(10) column the buffer is 11 bytes, so an indicator
							// of 20 copies 11 bytes and an indicator of 4 copies 4.
							nvalue = bytes;
							Marshal.Copy(_hMem, bytes, 0, bytes.Length);
							break;

						case Conversion.Int64:
							nvalue = Marshal.ReadInt64(_hMem);
							break;

						case Conversion.Int32:
							nvalue = Marshal.ReadInt32(_hMem);
							break;

						case Conversion.Int16:
							nvalue = Marshal.ReadInt16(_hMem);
							break;

						case Conversion.Int8:
							nvalue = Marshal.ReadByte(_hMem);
							break;

						case Conversion.Double:
							var d = new Double[1];
							// Copies the eight bytes into a one-element array to read them as a
							// double; REAL columns land here too, converted by the driver.
							Marshal.Copy(_hMem, d, 0, 1);
							nvalue = d[0];
							break;

						case Conversion.Timestamp:
							// The date parts go straight to the DateTime constructor, so a month
							// or day of 0 makes it throw; the Fraction field is not used, so
							// sub-second precision is lost.
							var tsstruct = new ODBCTimestamp();
							Marshal.PtrToStructure(_hMem, tsstruct);
							//not sure what to set the DateTimeKind value - so use the environment value
							//any other option would probably add issues
							nvalue = new System.DateTime(tsstruct.Year, tsstruct.Month, tsstruct.Day, tsstruct.Hour, tsstruct.Minute, tsstruct.Second, 0, System.DateTimeKind.Local);
							break;
					}
				}

				// Also written for NULL, so a NULL value replaces whatever the row held in that
				// column.
				row[_dataColumn] = nvalue;
			}


			/// <summary>
			/// Frees both buffers and zeroes the pointers, so a second call frees nothing.
			/// </summary>
			public void Dispose() {
				if (_hMem != IntPtr.Zero) {
					Marshal.FreeHGlobal(_hMem);
					_hMem = IntPtr.Zero;
				}
				if (_hInd != IntPtr.Zero) {
					Marshal.FreeHGlobal(_hInd);
					_hInd = IntPtr.Zero;
				}
			}
		}


		/// <summary>
		/// Owns one statement handle from Connection.CreateCursor. Each Open method closes any open
		/// result, starts a new one and marks it open. Fetch reads that result into a DataTable.
		/// </summary>
		public class Cursor : IDisposable {
			IntPtr _hstmt;
			bool _open;
			/// <summary>
			/// Row limit for each Fetch call; zero or negative means no limit, and -1 is the
			/// default.
			/// </summary>
			int _maxRows = -1;

			internal Cursor(IntPtr hstmt) {
				_hstmt = hstmt;
			}


			/// <summary>
			/// Closes the result before freeing the statement handle, and zeroes the handle so a
			/// second Dispose frees nothing.
			/// </summary>
			public void Dispose() {
				Close();
				if (_hstmt != IntPtr.Zero) {
					SQLFreeHandle(SQL_HANDLE.STMT, _hstmt);
					_hstmt = IntPtr.Zero;
				}
			}


			/// <summary>
			/// Like CheckStmt, except that SUCCESS_WITH_INFO reads the diagnostics and drops the
			/// text. NO_DATA passes silently, which Fetch relies on after the last row.
			/// </summary>
			void CheckHR(SQLRETURN hr) {
				switch (hr) {
					case SQLRETURN.SUCCESS_WITH_INFO:
						GetErrors(SQL_HANDLE.STMT, _hstmt);
						break;

					case SQLRETURN.ERROR:
						var msg = GetErrors(SQL_HANDLE.STMT, _hstmt);
						if (msg != null)
							throw new ODBCException(msg);
						throw new ODBCException();

					case SQLRETURN.INVALID_HANDLE:
						throw new ODBCException("Invalid Handle");
				}
			}


			/// <summary>
			/// Runs the text at once; a statement with no result set leaves Fetch with no columns,
			/// so it returns the table unchanged.
			/// </summary>
			public void OpenSQL(string query) {
				Close();
				var r = SQLExecDirectW(_hstmt, query, SQL_NTS);
				CheckHR(r);
				_open = true;
			}

			/// <summary>
			/// A catalog of "%" with empty schema and table names is the ODBC pattern that lists
			/// catalogs instead of tables.
			/// </summary>
			public void OpenCatalogs() {
				Close();
				var r = SQLTablesW(_hstmt, "%", SQL_NTS, "", SQL_NTS, "", SQL_NTS, null, SQL_NTS);
				CheckHR(r);
				_open = true;
			}

			/// <summary>
			/// Arguments go through as given; null strings become null pointers.
			/// </summary>
			public void OpenTables(string catalog, string schema, string name, string type) {
				Close();
				var r = SQLTablesW(_hstmt, catalog, SQL_NTS, schema, SQL_NTS, name, SQL_NTS, type, SQL_NTS);
				CheckHR(r);
				_open = true;
			}

			/// <summary>
			/// Same sequence with SQLColumnsW, giving one row per matching column.
			/// </summary>
			public void OpenColumns(string catalog, string schema, string name, string column) {
				Close();
				var r = SQLColumnsW(_hstmt, catalog, SQL_NTS, schema, SQL_NTS, name, SQL_NTS, column, SQL_NTS);
				CheckHR(r);
				_open = true;
			}


			/// <summary>
			/// Opens the primary-key columns of the named table.
			/// </summary>
			public void OpenPrimaryKeys(string catalog, string schema, string name) {
				Close();
				var r = SQLPrimaryKeysW(_hstmt, catalog, SQL_NTS, schema, SQL_NTS, name, SQL_NTS);
				CheckHR(r);
				_open = true;
			}

			/// <summary>
			/// Which of the primary-key and foreign-key tables are given decides whether ODBC lists
			/// keys referring to the first, keys held by the second, or the link between them.
			/// </summary>
			public void OpenForeignKeys(string pkCatalog, string pkSchema, string pkTable, string fkCatalog, string fkSchema, string fkTable) {
				Close();
				var r = SQLForeignKeysW(_hstmt, pkCatalog, SQL_NTS, pkSchema, SQL_NTS, pkTable, SQL_NTS, fkCatalog, SQL_NTS, fkSchema, SQL_NTS, fkTable, SQL_NTS);
				CheckHR(r);
				_open = true;
			}


			/// <summary>
			/// Acts only when an Open method succeeded since the last close; the return of
			/// SQLCloseCursor is ignored.
			/// </summary>
			public void Close() {
				if (_open) {
					_open = false;
					SQLCloseCursor(_hstmt);
				}
			}


			/// <summary>
			/// Returns one ColDesc per result column, with index 0 for column 1; the array is empty
			/// when the statement has no result set.
			/// </summary>
			ColDesc[] GetDescriptors() {
				SQLRETURN r;

				ushort colNo;
				short columns;
				// Starts as the buffer size in characters, then receives each name's length from
				// SQLDescribeColW.
				short nameLength = 128;
				var colName = new StringBuilder(nameLength);

				r = SQLNumResultCols(_hstmt, out columns);
				CheckHR(r);

				var descriptors = new ColDesc[columns];
				for (colNo = 1; colNo <= columns; colNo++) {
					short DataType;
					short Nullable;
					short decimalDigits;
					UIntPtr ColumnSize;

					r = SQLDescribeColW(_hstmt, colNo, colName, (short)colName.Capacity, out nameLength, out DataType, out ColumnSize, out decimalDigits, out Nullable);

					if (r == SQLRETURN.SUCCESS) {
						colName.Length = nameLength;

						// The size passes through UInt64 to uint, so the upper 32 bits of a 64-bit
						// size are dropped before ColDesc converts it to int.
						var col = new ColDesc(colNo, colName.ToString(), DataType, (uint)ColumnSize.ToUInt64());
						descriptors[colNo - 1] = col;
					}
					else if (r == SQLRETURN.SUCCESS_WITH_INFO) {
						// The name was truncated. The buffer grows to the reported length plus
						// one, and colNo-- makes the loop describe the same column again; a
						// 200-character name against capacity 128 is retried with room for at
						// least 201.
						colName.EnsureCapacity(nameLength + 1);
						GetErrors(SQL_HANDLE.STMT, _hstmt);
						colNo--;
					} else
						CheckHR(r);
				}

				return descriptors;
			}


			/// <summary>
			/// Fetches into a new, empty table.
			/// </summary>
			public DataTable Fetch() {
				return Fetch(new DataTable());
			}

			/// <summary>
			/// Appends all remaining rows to resultSet, or at most MaxRows when it is positive; the
			/// unmanaged column buffers are released when the fetch loop ends, also on an error.
			/// </summary>
			public DataTable Fetch(DataTable resultSet) {
				SQLRETURN r;

				int columnCount;
				ushort i;

				// get a list of descriptors
				ColDesc[] colDescs = GetDescriptors();
				// With no columns nothing is bound or fetched, and resultSet comes back as it was.
				columnCount = colDescs.Length;

				// if there is result data
				if (columnCount > 0) {
					try {
						// loop over the result columns binding them to the table
						for (i = 0; i < columnCount; i++) {
							// Every column is bound before the first SQLFetch, since the driver
							// fills only buffers bound at fetch time. A failed bind throws, and
							// the finally block still frees the buffers already allocated.
							r = colDescs[i].Bind(_hstmt, resultSet);
							CheckHR(r);
						}

						int cnt = 0;

						// for every row
						for (; ; ) {
							// NO_DATA after the last row, or an error, ends the loop.
							r = SQLFetch(_hstmt);

							if (r == SQLRETURN.SUCCESS_WITH_INFO) {
								GetErrors(SQL_HANDLE.STMT, _hstmt);
								// A row fetched with warnings, e.g. a truncated value, is added like
								// any other row.
								r = SQLRETURN.SUCCESS;
							}

							if (r == SQLRETURN.SUCCESS) {
								// copy the column data to the new row
								var newrow = resultSet.NewRow();

								for (i = 0; i < columnCount; i++) {
									colDescs[i].CopyOut(newrow);
								}

								resultSet.Rows.Add(newrow);

								// cnt counts only rows added by this call. With MaxRows 2 the loop
								// stops right after the second row, and further rows stay on the
								// cursor, which is left open.
								if (_maxRows > 0 && ++cnt >= _maxRows)
									break;
							} else
								break;
						}
						// r is SUCCESS when the row limit stopped the loop, NO_DATA at the end of
						// the result, or an error code that throws here.
						CheckHR(r);
					}
					finally {
						// Runs whether or not an exception was thrown, so each column's buffers
						// are freed when the fetch ends.
						for (i = 0; i < columnCount; i++)
							colDescs[i].Dispose();
					}
				}

				return resultSet;
			}


			/// <summary>
			/// Read by Fetch on each call, so a change applies from the next Fetch.
			/// </summary>
			public int MaxRows {
				get {
					return _maxRows;
				}
				set {
					_maxRows = value;
				}
			}


		}   //Cursor



		/// <summary>
		/// Owns the environment and connection handles. Cursors made by CreateCursor are not
		/// tracked here and are disposed on their own.
		/// </summary>
		public class Connection : IDisposable {
			IntPtr _henv;
			IntPtr _hdbc;
			bool _connected;
			string _dbms;
			/// <summary>
			/// Built by the first call to GetLiteralsDataTable and reused afterwards; Connect and
			/// Disconnect do not clear it.
			/// </summary>
			DiscoverLiteralsDataTable _literals;

			public Connection() {
				_henv = IntPtr.Zero;
				_hdbc = IntPtr.Zero;
			}


			/// <summary>
			/// Reachable only through IDisposable, for example in a using block.
			/// </summary>
			void IDisposable.Dispose() {
				Disconnect();
			}


			/// <summary>
			/// On ERROR the environment's records are read first and win when present; otherwise
			/// the connection's are used, so at most one of the two texts reaches the exception.
			/// </summary>
			void CheckHR(SQLRETURN hr) {
				switch (hr) {
					case SQLRETURN.SUCCESS_WITH_INFO:
						GetErrors(SQL_HANDLE.ENV, _henv);
						GetErrors(SQL_HANDLE.DBC, _hdbc);
						break;

					case SQLRETURN.ERROR:
						var msg1 = GetErrors(SQL_HANDLE.ENV, _henv);
						var msg2 = GetErrors(SQL_HANDLE.DBC, _hdbc);
						if (msg1 != null)
							throw new ODBCException(msg1);
						if (msg2 != null)
							throw new ODBCException(msg2);
						throw new ODBCException();

					case SQLRETURN.INVALID_HANDLE:
						throw new ODBCException("Invalid Handle");
				}
			}

			/// <summary>
			/// Drops any previous connection first. If a step throws, the handles allocated so far
			/// stay in the fields and are freed by the next Disconnect or Connect.
			/// </summary>
			public void Connect(string connectString) {
				Disconnect();

				short totalBytes;
				SQLRETURN r;

				r = SQLAllocHandle(SQL_HANDLE.ENV, IntPtr.Zero, out _henv);
				CheckHR(r);

				// Must precede allocating the connection handle in the next step; the value 3
				// travels inside the pointer argument.
				r = SQLSetEnvAttr(_henv, SQL_ATTR_ODBC_VERSION, (IntPtr)SQL_OV_ODBC3, 0);
				CheckHR(r);

				r = SQLAllocHandle(SQL_HANDLE.DBC, _henv, out _hdbc);
				CheckHR(r);

				// unicode version
				r = SQLDriverConnectW(_hdbc, IntPtr.Zero, connectString, SQL_NTS, IntPtr.Zero, 0, out totalBytes, SQL_DRIVER_NOPROMPT);
				// With no prompt the connection string must be complete; totalBytes gets the
				// completed string's length, which is not kept.
				CheckHR(r);

				_connected = true;
				// Read once per connection and cached; an empty string when the driver does not
				// answer.
				_dbms = GetInfoString(SQL_DBMS_NAME, "");
			}


			/// <summary>
			/// Each step runs only if its state is set, so it can be called when nothing is open.
			/// The order is SQLDisconnect, then the connection handle, then its parent environment.
			/// </summary>
			public void Disconnect() {
				if (_connected) {
					SQLDisconnect(_hdbc);
					_connected = false;
				}
				if (_hdbc != IntPtr.Zero) {
					SQLFreeHandle(SQL_HANDLE.DBC, _hdbc);
					_hdbc = IntPtr.Zero;
				}
				if (_henv != IntPtr.Zero) {
					SQLFreeHandle(SQL_HANDLE.ENV, _henv);
					_henv = IntPtr.Zero;
				}
			}


			/// <summary>
			/// The new statement handle belongs to the returned Cursor, which frees it on Dispose;
			/// it needs a prior Connect, since _hdbc is zero before that.
			/// </summary>
			public Cursor CreateCursor() {
				IntPtr hstmt;
				SQLRETURN r = SQLAllocHandle(SQL_HANDLE.STMT, _hdbc, out hstmt);
				CheckHR(r);
				return new Cursor(hstmt);
			}

			/// <summary>
			/// Returns a text info value, or defaultValue on any result other than SUCCESS or
			/// SUCCESS_WITH_INFO.
			/// </summary>
			string GetInfoString(ushort info, string defaultValue) {
				string result;

				short infoLength = 32;		// characters
				var infoValue = new StringBuilder(infoLength);

				for (; ; ) {
					// Capacity is in characters but the length passed is in bytes, twice the
					// capacity; the initial 32 characters give 64 bytes.
					var hr = SQLGetInfoW(_hdbc, info, infoValue, (short)(infoValue.Capacity * 2), out infoLength);

					if (hr == SQLRETURN.SUCCESS) {
						result = infoValue.ToString();
						break;
					} else if (hr == SQLRETURN.SUCCESS_WITH_INFO) {
						GetErrors(SQL_HANDLE.DBC, _hdbc);
						// Truncated: infoLength is the full length in bytes, and growing to that
						// many characters covers it before the retry; a 100-byte value makes the
						// capacity at least 100 characters.
						infoValue.EnsureCapacity(infoLength);
					} else {
						GetErrors(SQL_HANDLE.DBC, _hdbc);
						result = defaultValue;
						break;
					}
				}

				return result;
			}


			/// <summary>
			/// Reads a 32-bit info value; any result other than SUCCESS, including
			/// SUCCESS_WITH_INFO, yields defaultValue.
			/// </summary>
			uint GetInfoUInt(ushort info, uint defaultValue) {
				SQLRETURN hr;
				short infoLength;
				uint infoValue;

				hr = SQLGetInfoW(_hdbc, info, out infoValue, 4, out infoLength);
				if (hr != SQLRETURN.SUCCESS)
					return defaultValue;
				return infoValue;
			}


			/// <summary>
			/// Same for 16-bit values such as the name length limits.
			/// </summary>
			ushort GetInfoUShort(ushort info, ushort defaultValue) {
				SQLRETURN hr;
				short infoLength;
				ushort infoValue;

				hr = SQLGetInfoW(_hdbc, info, out infoValue, 2, out infoLength);
				if (hr != SQLRETURN.SUCCESS)
					return defaultValue;
				return infoValue;
			}


			/// <summary>
			/// Null before the first Connect and kept after Disconnect, since only Connect sets it.
			/// </summary>
			public string GetDBMS() {
				return _dbms;
			}

			/// <summary>
			/// Built once from driver info and cached, so later calls return the same table even
			/// after reconnecting elsewhere. Each length limit falls back to 32 when the driver
			/// does not answer; a reported 0, which ODBC uses for no limit, passes through.
			/// </summary>
			public DiscoverLiteralsDataTable GetLiteralsDataTable() {
				if (_literals == null) {
                    _literals = new DiscoverLiteralsDataTable();

					string quotePrefix;
					ushort maxSize;

					maxSize = GetInfoUShort(SQL_MAX_CATALOG_NAME_LEN, 32);
					_literals.AddRow("Catalog_Name", "", "", "", maxSize);

					maxSize = GetInfoUShort(SQL_MAX_COLUMN_NAME_LEN, 32);
					_literals.AddRow("Column_Name", "", "", "", maxSize);

					maxSize = GetInfoUShort(SQL_MAX_SCHEMA_NAME_LEN, 32);
					_literals.AddRow("Schema_Name", "", "", "", maxSize);

					maxSize = GetInfoUShort(SQL_MAX_TABLE_NAME_LEN, 32);
					_literals.AddRow("Table_Name", "", "", "", maxSize);

					// The one separator the driver reports serves both catalog and schema names,
					// with "." as the fallback.
					quotePrefix = GetInfoString(SQL_CATALOG_NAME_SEPARATOR, ".");
					_literals.AddRow("Catalog_Separator", quotePrefix, "", "", 1);
					_literals.AddRow("Schema_Separator", quotePrefix, "", "", 1);

					// The identifier quote character serves as both prefix and suffix, with a
					// double quote as the fallback.
					quotePrefix = GetInfoString(SQL_IDENTIFIER_QUOTE_CHAR, "\"");
					_literals.AddRow("Quote_Prefix", quotePrefix, "", "", 1);
					_literals.AddRow("Quote_Suffix", quotePrefix, "", "", 1);
				}

				return _literals;
			}	// GetLiteralsDataTable()


		}	// Connection



	}   //ODBC32
}

#pragma warning restore 675, 649, 169
