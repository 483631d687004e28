/*
 * Declares the enums for bookmark kinds, date display modes, error messages and status messages.
 * Bookmark and date members carry a resource key through LocalizedEasyBookmarkDescription. Error
 * and status members carry fixed English text through the standard Description attribute.
 */
using EasyPDF.Helpers;
using System.ComponentModel;

namespace EasyPDF
{
	/// <summary>
	/// Numbers are explicit, with a gap after 2, so casting an int yields a named member only for
	/// 0, 1, 2, 20 and 21.
	/// </summary>
	public enum EasyBookmarkType
	{
		[LocalizedEasyBookmarkDescription("EnumFrontpage")]
		Frontpage = 0,
		[LocalizedEasyBookmarkDescription("EnumTableOfContent")]
		TableOfContent = 1,
		[LocalizedEasyBookmarkDescription("EnumTimeSchedule")]
		TimeSchedule = 2,
		[LocalizedEasyBookmarkDescription("EnumHeading")]
		Heading = 20,
		[LocalizedEasyBookmarkDescription("EnumDocument")]
		Document = 21
	}

	/// <summary>
	/// Numbers are explicit and spaced: 0, 5, 6, 10, 20, 30.
	/// </summary>
	public enum EasyDateType
	{
		[LocalizedEasyBookmarkDescription("EnumHidden")]
		Hidden = 0,
		[LocalizedEasyBookmarkDescription("EnumUndated")]
		Undated = 5,
		[LocalizedEasyBookmarkDescription("EnumUndatedLast")]
		UndatedLast = 6,
		[LocalizedEasyBookmarkDescription("EnumOnlyYear")]
		OnlyYear = 10,
		[LocalizedEasyBookmarkDescription("EnumOnlyMonthYear")]
		OnlyMonthYear = 20,
		[LocalizedEasyBookmarkDescription("EnumFullDate")]
		FullDate = 30
	}

	/// <summary>
	/// No explicit numbers, so None is 0 and each later member is one higher. Inserting a member
	/// renumbers every member after it.
	/// </summary>
	public enum EasyPDFErrorMessage
	{
		/// <summary>
		/// Has no Description attribute, unlike the rest, so a Description lookup on None finds
		/// nothing.
		/// </summary>
		None,
		[Description("Unknown error")]
		Unknown,
		[Description("No internet connection")]
		NoInternetConnection,
		[Description("File does not exist")]
		FileDoesNotExist,
		[Description("File corrupt or not a PDF")]
		CorruptFileOrNotPDF,
		[Description("File in use by other application, close and try again")]
		FileInUseByOtherApplication,
		[Description("PDF protected by password")]
		PasswordProtected,
		[Description("Out of memory")]
		OutOfMemory,
		[Description("Template unavailable")]
		TemplateUnavailable,
		[Description("Feature unavailable")]
		FeatureUnavailable
	}

	public enum EasyPDFStatusMessage
	{
		/// <summary>
		/// Same rule as the error enum: None is 0 and has no Description.
		/// </summary>
		None,
		[Description("Status unknown")]
		Unknown,
		[Description("Work completed")]
		Completed,
		[Description("Saving file")]
		SavingFile,
		[Description("Redacting")]
		Redacting,
		[Description("Splitting file")]
		Splitting,
		[Description("Merging files")]
		Merging,
		[Description("Analysing")]
		Analysing,
		[Description("Preparing proces")]
		ProcesBeingPrepared,
		[Description("OCR scanning")]
		OCRScanning,
		[Description("OCR scanning vectors")]
		OCRScanningVectors,
		[Description("An error occured")]
		ErrorOccured,
		[Description("Cancelled")]
		Cancelled,
		[Description("Cancelling proces")]
		CancellingProces,
		[Description("Stamping pages")]
		StampingPage,
		[Description("Prepare stamps")]
		StampBeingPrepared,
		[Description("Removing pages")]
		RemovingPages,
		[Description("Rotating pages")]
		RotatingPages,

		/// <summary>
		/// Implicitly numbered 18, as the last of the sequence.
		/// </summary>
		[Description("Converting")]
		Converting
	}
}
