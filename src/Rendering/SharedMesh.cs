using System;
using System.Threading;

namespace GURU2.Rendering
{
    /// <summary>
    /// Lifetime owner for GPU meshes that are shared between instances: the last
    /// <see cref="Release"/> disposes the mesh.
    /// </summary>
    /// <typeparam name="T">Mesh type.</typeparam>
    public sealed class SharedMesh<T> where T : class, IDisposable
    {
        /// <summary>The shared mesh.</summary>
        public readonly T Mesh;

        /// <summary>
        /// Starts at one: whoever constructs the wrapper holds the first reference.
        /// </summary>
        private int refs = 1;

        public SharedMesh(T mesh)
        {
            if (mesh == null) throw new ArgumentNullException("mesh");
            Mesh = mesh;
        }

        /// <summary>Takes an additional reference (AddRef after the last Release throws).</summary>
        public SharedMesh<T> AddRef()
        {
            // A result of one or less means the mesh was already disposed, so the increment is
            // undone before throwing.
            if (Interlocked.Increment(ref refs) <= 1)
            {
                Interlocked.Decrement(ref refs);
                throw new ObjectDisposedException("SharedMesh", "AddRef after the last Release");
            }
            return this;
        }

        /// <summary>Drops a reference, disposing the mesh at zero; more releases than references throw.</summary>
        public void Release()
        {
            int r = Interlocked.Decrement(ref refs);
            // Only the step to zero disposes, so the mesh is disposed at most once.
            if (r == 0) Mesh.Dispose();
            else if (r < 0) throw new InvalidOperationException("SharedMesh released more often than referenced");
        }
    }
}
