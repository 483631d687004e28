/*
 * Search categories, each a distinct single bit, so values can be OR-combined.
 */
using System;

namespace EasyPDF.InterProcessCommunication
{
	[Serializable]
	public enum IPCSearchCategory
	{
		Search = 0x1,
		Cpr = 0x4,
		Email = 0x8,
		Name = 0x10,
		Address = 0x20,
		Other = 0x40
	}
}
