/*
 * Pushes a dependency onto an annotation store on construction and pops it on dispose, scoping it
 * to a using block.
 */
using Mono.Linker;

namespace UnityLinker
{
    public class AnnotationsDependency : System.IDisposable
    {
        private AnnotationStore store;

        public AnnotationsDependency(AnnotationStore store, object dep)
        {
            this.store = store;
            store.Push(dep);
        }

        public void Dispose()
        {
            store.Pop();
        }
    }
}
