namespace EasyPDF.Helpers
{
	/// <summary>
	/// Selects the property bookmarks are ordered by: BookmarkDate, AnnexNumber or Text.
	/// </summary>
	internal enum EasyBookmarksSortBy
	{
		/// <summary>
		/// Order by BookmarkDate
		/// </summary>
		Date,
		/// <summary>
		/// Order by AnnexNumber
		/// </summary>
		Annex,
		/// <summary>
		/// Order by Text
		/// </summary>
		Title
	}
}
