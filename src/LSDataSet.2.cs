using System;
using System.Data;
using System.IO;

namespace QuasaVan.DatabaseUtilities {
	public class LSDataSet : DataSet {
		private ErrorCode 		eLastError;
		public CodeBase.Code4	C4;
		public string			strDBLocation;

		public ErrorCode LastError {
			get { return eLastError; }
		}

		public LSDataSet(string strDBFolder) {
			C4 = new CodeBase.Code4();
			C4.accessMode		= 2;
			C4.autoOpen			= 1;
			C4.compatibility	= 30;
			C4.errOff			= 1;
			C4.errDefaultUnique	= 20;
			C4.memSizeMemo		= 64;
			strDBLocation = strDBFolder;
		}

		public LSDataTable OpenTable(string strTableName, LSDataColumn[] aTblColInfo, LSDataKey[] aTblKeyInfo, bool fCreateIfNew) {
			if(strTableName == null || strTableName == "") {
				eLastError = ErrorCode.ecNoTableNameSpecified;
				return null;
			}
			int iDotIndex = strTableName.IndexOf('.');
			string strFileName;
			if(iDotIndex >= 0)
				strFileName = strTableName.Substring(0, iDotIndex);
			else
				strFileName = strTableName;
			LSDataTable tblTable = (LSDataTable)this.Tables[strTableName];
			if(tblTable != null)
				return tblTable;
			strFileName += ".dbf";
			string strFullPath;
			if(strDBLocation != null)
				strFullPath = Path.Combine(strDBLocation, strFileName);
			else
				strFullPath = strFileName;
			tblTable = new LSDataTable(this, strFullPath);
			if(tblTable == null) {
				eLastError = ErrorCode.ecAllocDataTableFailed;
				return null;
			}
			if(tblTable.SetSchema(aTblColInfo) && tblTable.SetIndexInfo(aTblKeyInfo) && tblTable.Open(fCreateIfNew)) {
				Tables.Add(tblTable);
				return tblTable;
			}
			else {
				eLastError = tblTable.LastError;
				return null;
			}
		}
	}
}
