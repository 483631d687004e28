using System;

namespace EasyPDF
{
	/// <summary>
	/// Defines a start and end
	/// </summary>
	public struct Range
	{
		/// <summary>
		/// Nothing enforces that Start is at most End.
		/// </summary>
		public int Start;
		public int End;
	}
}
