using System;

namespace EasyPDF.InterProcessCommunication
{
	/// <summary>
	/// Defined values to be used by external applications when working with IEasyPDF
	/// </summary>
	[Serializable]
	public enum IPCFileAction
	{
		/// <summary>
		/// Values are powers of two so callers can combine several load targets in one flag value.
		/// </summary>
		ApplicationDefault = 0,
		Save = 1,
		LoadInAllViews = 2,
		LoadToStamp = 4,
		LoadToMerge = 8,
		LoadToRotate = 16,
		LoadToSplit = 32,
		LoadToRedact = 64,
		LoadToLegalBinder = 128,
		LoadToViewer = 256
	}
}
