/*
 * Delegate type for handlers that take one EasyProgressReport argument.
 */
namespace EasyPDF.Reporting
{
	public delegate void EasyProgressEvent(EasyProgressReport progressReport);
}
