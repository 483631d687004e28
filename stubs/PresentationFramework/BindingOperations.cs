// Stand-in for WPF's System.Windows.Data.BindingOperations (PresentationFramework), which Mono lacks.
// Only the collection synchronisation that EasyPDF calls: it records which lock guards a collection.
using System.Collections;
using System.Runtime.CompilerServices;

namespace System.Windows.Data
{
    public static class BindingOperations
    {
        private static readonly ConditionalWeakTable<IEnumerable, object> Locks = new ConditionalWeakTable<IEnumerable, object>();

        public static void EnableCollectionSynchronization(IEnumerable collection, object lockObject)
        {
            Locks.Remove(collection);
            Locks.Add(collection, lockObject);
        }

        public static void DisableCollectionSynchronization(IEnumerable collection)
        {
            Locks.Remove(collection);
        }
    }
}
