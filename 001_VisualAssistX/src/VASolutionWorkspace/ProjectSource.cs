/*
 * Holds a project's file path, its source paths and a COM context pointer, and releases the
 * pointer once, through either an explicit Dispose call or the finalizer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DradaVia.VisualAssist.SolutionWorkspace
{
    public class ProjectSource : IDisposable
    {
        public string _projectFilePath;
        public IntPtr _projectContext = IntPtr.Zero;
        public List<string> _sourceFilePaths;
        private bool _disposed;

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _sourceFilePaths?.Clear();
                }

                // Release drops one COM reference, and setting the field to zero stops it from
                // being released twice.
                if (_projectContext != IntPtr.Zero)
                {
                    System.Runtime.InteropServices.Marshal.Release(_projectContext);
                    _projectContext = IntPtr.Zero;
                }

                _disposed = true;
            }
        }

        ~ProjectSource()
        {
            // Passing false skips the managed list and only releases the pointer.
            Dispose(false);
        }

        // Public implementation of Dispose pattern callable by consumers.
        public void Dispose()
        {
            Dispose(true);
            // Nothing is left for the finalizer to do.
            GC.SuppressFinalize(this);
        }
    };
}
