/*
 * Resolves assembly references by probing a list of search directories for a file named after the
 * assembly and loading the first readable match through Cecil. String names are parsed into
 * reference names. A null parameter set falls back to the stored reader parameters or a fresh
 * default. When every directory misses, the ResolveFailure handler is consulted before
 * AssemblyResolutionException is thrown. Subclasses can override how directories are searched.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Mono.Collections.Generic;
using System.Diagnostics;

namespace UnityLinker
{
    using Unity.IL2CPP.Common;
    using Mono.Cecil;

    public abstract class LocalDirectoryAssemblyResolver : Mono.Linker.AssemblyResolver
    {
        [DebuggerBrowsable (DebuggerBrowsableState.Never)]
        ReaderParameters reader_parameters;

        /// <summary>
        /// The owning context sets this to its own reader parameters, so resolves that pass no
        /// parameters share the context's reader settings.
        /// </summary>
        internal ReaderParameters ReaderParameters {
            set{ reader_parameters = value; }
            get { return reader_parameters; }
        }

        protected LocalDirectoryAssemblyResolver ()
        {
        }

        public virtual AssemblyDefinition Resolve (string fullName)
        {
            return Resolve (fullName, new ReaderParameters ());
        }

        public virtual AssemblyDefinition Resolve (string fullName, ReaderParameters parameters)
        {
            if (fullName == null)
                throw new ArgumentNullException ("fullName");

            return Resolve (AssemblyNameReference.Parse (fullName), parameters);
        }

        public event AssemblyResolveEventHandler ResolveFailure;

        /// <summary>
        /// Sets the resolver on the caller's parameter object itself when it has none, so
        /// references of the loaded module resolve through these same directories.
        /// </summary>
        AssemblyDefinition GetAssembly (string file, ReaderParameters parameters)
        {
            if (parameters.AssemblyResolver == null)
                parameters.AssemblyResolver = this;

            return ModuleDefinition.ReadModule (file, parameters).Assembly;
        }

        public override AssemblyDefinition Resolve (AssemblyNameReference name)
        {
            return Resolve (name, reader_parameters ?? new ReaderParameters ());
        }

        public override AssemblyDefinition Resolve (AssemblyNameReference name, ReaderParameters parameters)
        {
            if (name == null)
                throw new ArgumentNullException ("name");

            if (parameters == null)
                parameters = reader_parameters ?? new ReaderParameters ();

            var assembly = SearchDirectory(name, GetSearchDirectories(), parameters);
            if (assembly != null)
                return assembly;

            // The handler is asked only after every directory misses; a null return from it still
            // ends in the exception below.
            if (ResolveFailure != null) {
                assembly = ResolveFailure (this, name);
                if (assembly != null)
                    return assembly;
            }

            throw new AssemblyResolutionException (name);
        }

        protected virtual AssemblyDefinition SearchDirectory(AssemblyNameReference name, IEnumerable<string> directories, ReaderParameters parameters)
        {
            // Windows Runtime names probe .winmd before .dll and others probe .exe before .dll.
            // For name Foo in directory d the order is d/Foo.exe, then d/Foo.dll. Directories form
            // the outer loop, so an earlier directory always wins over a later one.
            var extensions = name.IsWindowsRuntime ? new [] { ".winmd", ".dll" } : new [] { ".exe", ".dll" };
            foreach (var directory in directories)
            {
                foreach (var extension in extensions)
                {
                    string file = Path.Combine(directory, name.Name + extension);
                    if (!File.Exists(file))
                        continue;
                    // A file that exists but is not a valid image is skipped, and probing
                    // continues with the next extension or directory.
                    try
                    {
                        return GetAssembly(file, parameters);
                    }
                    catch (BadImageFormatException)
                    {
                    }
                }
            }

            return null;
        }
    }
}
