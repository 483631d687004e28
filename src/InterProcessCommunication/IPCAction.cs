using System;

namespace EasyPDF.InterProcessCommunication
{
	[Serializable]
	public enum IPCAction
	{
		/// <summary>
		/// Values are explicit because they cross process boundaries; changing them breaks other
		/// programs.
		/// </summary>
		FilesForYou = 0, // Open these files
		PleaseSendMoreFiles = 1, //Remain open
		Ping = 2,
		AreYouThere = 4
	}
}
