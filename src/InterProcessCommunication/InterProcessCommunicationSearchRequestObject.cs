/*
 * Serializable search request in a message: a term, a regex flag and a category.
 */
using System;

namespace EasyPDF.InterProcessCommunication
{
    [Serializable]
    public class InterProcessCommunicationSearchRequestObject
    {
        public string SearchTerm;
        public bool SearchTermIsRegex;
        public IPCSearchCategory Category;
    }
}
