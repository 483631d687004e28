namespace EasyPDF
{
	/// <summary>
	/// <para>
	/// Kun engelsk, dansk og tysk understøttet
	/// </para> 
	/// </summary>
	internal enum OCRLanguage
	{
		/// <summary>
		/// Names are three-letter language codes; only these three are handled.
		/// </summary>
		dan,
		eng,
		deu
	}
}
