/*
 * Runs the linker from command-line options. The constructor validates the options and exits the
 * process on failure. Run then builds a fixed pipeline of steps, creates a context and applies the
 * options to both before processing. Options add search directories, output and descriptor
 * locations, custom steps, and resolution steps inserted ahead of reference loading; at least one
 * resolution source is required. RunDriver wraps the whole run, printing any exception and
 * returning 1, and returns 0 otherwise.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Xml.XPath;
using System.Collections.Generic;

using Unity.IL2CPP;
using Unity.Options;
using Unity.IL2CPP.Common;

using Mono.Linker;
using Mono.Linker.Steps;
using Mono.Cecil;

using NiceIO;

namespace UnityLinker
{
    public class UnityDriver : Driver
    {
        const string LinkerName = "Unity CIL Linker";
        /// <summary>
        /// Handed to the context, where they decide when two unresolved type or method references
        /// count as the same entry.
        /// </summary>
        private readonly IEqualityComparer<TypeReference> _typeComparer;
        private readonly IEqualityComparer<MethodReference> _methodComparer;

        public UnityDriver(string[] args) : this(args, new TypeReferenceEqualityComparer(), new MethodReferenceComparer())
        {
        }

        public UnityDriver(string[] args, IEqualityComparer<TypeReference> typeComparer, IEqualityComparer<MethodReference> methodComparer) : base(args)
        {
            // Options are parsed into the static LinkerOptions here; a false result terminates the
            // process before any field is set.
            if (!LinkerOptions.InitAndSetup(args))
            {
                Environment.Exit(1);
            }

            _typeComparer = typeComparer;
            _methodComparer = methodComparer;
        }

        public int RunDriver()
        {
            try
            {
                RunDriverWithoutErrorHandling();
            }
            catch (Exception e)
            {
                // Any exception from option handling or from a pipeline step ends up here; the
                // caller gets 1 and the exception text on standard output.
                Console.WriteLine(string.Format("Fatal error in {0}", LinkerName));
                Console.WriteLine(e);
                return 1;
            }

            return 0;
        }

        public void RunDriverWithoutErrorHandling()
        {
            Run();
        }

        private void Run()
        {
            Pipeline pipeline = GetStandardPipeline();
            // The context is disposed after processing, and also when a step throws.
            using (UnityLinkContext context = GetDefaultContext(pipeline))
            {
                I18nAssemblies i18n;
                ArrayList custom_steps = new ArrayList();
                ParseArguments(pipeline, context, custom_steps, out i18n);
                // Custom steps are added only after ParseArguments returns, so they see the
                // pipeline after resolution steps were inserted and any GUID regeneration step was
                // removed.
                foreach (string step in custom_steps)
                    AddCustomStep(pipeline, step);
                
                // Loads i18n assemblies right after reference loading, using the selection parsed
                // from the options, which stays I18nAssemblies.All when no I18n option is given.
                pipeline.AddStepAfter(typeof(LoadReferencesStep), new LoadI18nAssemblies(i18n));
                
                pipeline.Process(context);
            }
        }

        private void ParseArguments(Pipeline p, UnityLinkContext context, ArrayList custom_steps, out I18nAssemblies assemblies)
        {
            assemblies = I18nAssemblies.All;
            bool resolver_created = false;

            // technically: illink performs this action *after* processing the
            // arguments, but the help/version actions clearly has nothing to do
            // with the arguments, so this should respect what the 'user' meant
            if (LinkerOptions.Version)
            {
                // Version exits the process, so nothing below runs when the version option is set.
                Version();
            }
            
            if (LinkerOptions.SearchDirectory != null)
            {
                foreach (var directory in LinkerOptions.SearchDirectory)
                {
                    // Relative directories are made absolute against the current directory before
                    // they are registered with the resolver.
                    context.Resolver.AddSearchDirectory(directory.ToNPath().MakeAbsolute().ToString());
                }
            }

            if (!string.IsNullOrEmpty(LinkerOptions.DescriptorDirectory))
            {
                context.DescriptorDirectory = LinkerOptions.DescriptorDirectory.ToNPath().MakeAbsolute().ToString();
            }

            if (!string.IsNullOrEmpty(LinkerOptions.Out))
            {
                context.OutputDirectory = LinkerOptions.Out.ToNPath().MakeAbsolute().ToString();
            }

            // Overwrites CoreAction unconditionally, replacing the Skip default set in
            // GetDefaultContext.
            context.CoreAction = LinkerOptions.CoreAction;

            if (LinkerOptions.AdditionalAction != null)
            {
                throw new NotImplementedException($"Support for {LinkerOptions.NameFor("AdditionalAction")} is not implemented yet");
            }

            if (LinkerOptions.CustomStep != null)
            {
                foreach (var step in LinkerOptions.CustomStep)
                {
                    custom_steps.Add(step);
                }
            }

            if (LinkerOptions.IncludeLinkXml != null)
            {
                foreach (var file in LinkerOptions.IncludeLinkXml)
                {
                    AddResolutionStep(p, new Steps.UnityResolveFromXmlStep(file));
                }
                // The flag is set whenever the option list is non-null, even if it holds no files.
                resolver_created = true;
            }

            if (LinkerOptions.IncludeAssembly != null)
            {
                foreach (string assembly in LinkerOptions.IncludeAssembly)
                {
                    AddResolutionStep(p, new ResolveFromAssemblyStep(assembly));
                }
                resolver_created = true;
            }

            if (LinkerOptions.IncludeXApi != null)
            {
                foreach (string xapi in LinkerOptions.IncludeXApi)
                {
                    AddResolutionStep(p, new ResolveFromXApiStep(new XPathDocument(xapi)));
                }
                resolver_created = true;
            }

            if (!string.IsNullOrEmpty(LinkerOptions.I18n))
            {
                assemblies = ParseI18n(LinkerOptions.I18n);
            }

            if (LinkerOptions.Parameter != null)
            {
                throw new NotImplementedException($"Support for {LinkerOptions.NameFor("Parameter")} is not implemented yet");
            }

            context.LinkSymbols = LinkerOptions.LinkSymbols;
            // Type-forwarder-only (facade) assemblies are kept unless the disable option is given.
            context.KeepTypeForwarderOnlyAssemblies = !LinkerOptions.DisableKeepFacades;
            
            if (LinkerOptions.DisableRegenGuid)
            {
                p.RemoveStep(typeof(RegenerateGuidStep));
            }

            if (!resolver_created)
            {
                // Usage exits the process with code 1 when no link XML, assembly or XAPI source
                // was supplied.
                Usage($"No resolver was created (use {LinkerOptions.NameFor("IncludeLinkXml")}, {LinkerOptions.NameFor("IncludeAssembly")} or {LinkerOptions.NameFor("IncludeXApi")})");
            }

            if (LinkerOptions.EnableReport)
            {
                // Depends on OutputDirectory, so this must come after the output option is
                // applied. With Out set to build, the report lands in build/linkreport.xml.gz
                // under the current directory; without it, under the relative default output.
                var linkReport = context.OutputDirectory.ToNPath().Combine("linkreport.xml.gz");
                linkReport.EnsureParentDirectoryExists();
                // A report left by a previous run is removed before the dependency dump is
                // prepared.
                linkReport.DeleteIfExists();
                context.Annotations.PrepareDependenciesDump(linkReport.ToString());
            }
        }

        private static Pipeline GetStandardPipeline()
        {
            // Steps run in append order: load references, then the steps that seed and preserve
            // roots, then mark, sweep, clean, stubs for unresolved members, GUID regeneration,
            // output and report.
            var pipeline = new Pipeline();
            pipeline.AppendStep(new LoadReferencesStep());
            pipeline.AppendStep(new BlacklistImplicitlyFromFilesStep());
            pipeline.AppendStep(new ResolveFromMonoBehaviours(LinkerOptions.Api));
            pipeline.AppendStep(new ResolveFromPreserveAttribute());
            pipeline.AppendStep(new PreserveIntPtrFields());
            pipeline.AppendStep(new TypeMapStep());
            pipeline.AppendStep(new Steps.UnityMarkStep());
            pipeline.AppendStep(new Steps.UnitySweepStep());
            pipeline.AppendStep(new CleanStep());
            pipeline.AppendStep(new AddUnresolvedStubsStep());
            pipeline.AppendStep(new RegenerateGuidStep());
            pipeline.AppendStep(new Steps.UnityOutputStep());
            pipeline.AppendStep(new Steps.ReportGenerationStep());
            return pipeline;
        }

        private void AddResolutionStep(Pipeline p, IStep resolveStep)
        {
            // Inserts the same step instance before each LoadReferencesStep. The standard pipeline
            // has exactly one, and custom steps are not added yet at this point.
            foreach (var loadStep in p.GetSteps().OfType<LoadReferencesStep>())
                p.AddStepBefore(loadStep, resolveStep);
        }

        private UnityLinkContext GetDefaultContext(Pipeline pipeline)
        {
            // Skip and the relative output directory are defaults that ParseArguments may
            // overwrite.
            return new UnityLinkContext(pipeline, _typeComparer, _methodComparer)
            {
                CoreAction = AssemblyAction.Skip,
                OutputDirectory = "output"
            };
        }

        private static void Usage(string msg)
        {
            Console.WriteLine(LinkerName);
            if (msg != null)
                Console.WriteLine("Error: " + msg);

            // The help text is generated from the options declared in the LinkerOptions assembly.
            OptionsParser.DisplayHelp(typeof(LinkerOptions).Assembly, false);
            Environment.Exit(1);
        }

        private static void Version()
        {
            // The version printed is the executing assembly's version.
            Console.WriteLine($"{LinkerName} Version {Assembly.GetExecutingAssembly().GetName().Version}");
            Environment.Exit(1);
        }
    }
}
