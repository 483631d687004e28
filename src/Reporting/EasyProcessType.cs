namespace EasyPDF.Reporting
{
	/// <summary>
	/// Values are implicit, so inserting a member renumbers all later ones; append new steps at the
	/// end.
	/// </summary>
	public enum EasyProcessType
	{
		/// <summary>
		/// Prepare stamp ready for apply
		/// </summary>
		PrepareStamp,

		/// <summary>
		/// Prepare pagenumber ready for apply (Implies step PrepareStamp)
		/// </summary>
		PreparePagenumber,

		ApplyStamp,

		/// <summary>
		/// Implies: ApplyStamp
		/// </summary>
		ApplyPagenumber,

		PerformOCR,

		OCRVectors,

		ConvertToImages,

		RotatePages,

		MergeFiles,

		SplitByList,

		SplitBySize,

		Save,

		Rotate,

		Redact,

		Search,

		Convert
	}
}
