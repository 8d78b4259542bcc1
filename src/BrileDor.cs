/*
 * Declares two enums of numeric codes: error results with explicit values grouped in blocks of
 * hundreds, and field data types numbered by declaration order.
 */
using System.Diagnostics.CodeAnalysis;

namespace QuasaVan.DatabaseUtilities
{
	public enum ErrorCode
	{
		/// <summary>
		/// Values are explicit, so reordering members keeps each number; a new member reusing a
		/// number would compare equal to the existing one.
		/// </summary>
		ecNoTableNameSpecified = 100,
		ecAllocDataTableFailed = 101,
		ecTableAlreadyOpen = 102,
		ecSchemaAlreadySet = 200,
		ecNoSchemaSpecified = 201,
		ecInvalidDataTypeInSchema = 202,
		ecSchemaNotSet = 300,
		ecIndexInfoAlreadySet = 301,
		ecAllocIndexInfoFailed = 302,
		ecAddIndexInfoFailed = 303,
		ecInvalidKey1InfoSpecified = 304,
		ecInvalidKey1FieldSpecified = 305,
		ecInvalidKey2InfoSpecified = 306,
		ecInvalidKey2FieldSpecified = 307,
		ecTableDoesNotExist = 400,
		ecCreateTableFileFailed = 401,
		ecOpenTableFileFailed = 402,
		ecSchemaMismatch = 403,
		ecSpecifiedKeyDoesNotExist = 500,
		ecUnableToSelectIndex = 501,
		ecTableNotOpen = 600,
		ecIndexSelected = 601,
		ecInvalidRecordNumber = 602,
		ecRecordNotFound = 603,
		ecNoIndexSelected = 604,
		ecNoKeyValueSpecified = 605,
		ecRecordMissing = 700,
		ecWriteRecordFailed = 701,
		ecAppendRecordFailed = 702,
		ecLockTableFailed = 703,
		ecRecordNeverAdded = 800,
		ecRecordInUse = 801
	}
	/// <summary>
	/// Silences code-analysis rule CA1717 for this enum only.
	/// </summary>
	[SuppressMessage("Microsoft.Naming", "CA1717:OnlyFlagsEnumsShouldHavePluralNames")]
	public enum FieldType
	{
		/// <summary>
		/// Without explicit values ftBool is 0 and ftStringW is 10, so inserting or reordering
		/// members renumbers those after it.
		/// </summary>
		ftBool,
		ftString,
		ftInt,
		ftUInt,
		ftLong,
		ftULong,
		ftFloat,
		ftDouble,
		ftDateTime,
		ftBinary,
		ftStringW,
	};
}
