namespace EasyPDF
{
	internal enum ServiceContractAction
	{
		/// <summary>
		/// Values are explicit; keep them unchanged so existing mappings still line up.
		/// </summary>
		DoNothing = 0,

		SaveFile = 1,

		ApplyStamp = 2, // Tegne et stempel på ALLE dokumenter

		ApplyPagenumbers = 3, // Sidetal stempling af dokument

		OCR = 4,

		Merge = 5,

		SplitByRangeList = 6,

		SplitByFilesize = 7,

		Redact = 8, //Fjern/overskriv indhold

		Rotatepages = 9,

		FlattenAnnotations = 10,

		RearrangePage = 11,

		ApplyBookmarks = 12
	}
}
