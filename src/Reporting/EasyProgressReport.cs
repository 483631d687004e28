/*
 * Holds a progress snapshot whose values are set only inside this assembly, and derives a
 * percentage from the current and total amounts.
 */
namespace EasyPDF.Reporting
{
    public class EasyProgressReport
    {
        public EasyProgressReport()
        {
        }

        public EasyProcessType ProcessType { get; internal set; }
        public int CurrentProgressAmount { get; internal set; }
        public int TotalProgressAmount { get; internal set; }

        public EasyPDFStatusMessage StatusMessage { get; internal set; }
        public string CurrentProgressMessage { get; internal set; }

        public double ProgressPercent
        {
            get
            {
                // Example: 3 of 12 gives 25.0; a zero total returns 0 instead of dividing by zero.
                if (TotalProgressAmount != 0)
                    return (100.0 * CurrentProgressAmount / TotalProgressAmount);
                else
                    return 0;
            }
        }
    }
}
