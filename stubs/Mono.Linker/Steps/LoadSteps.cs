// Stand-in for the Mono.Linker library: base step and loading steps.
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace Mono.Linker.Steps;

public abstract class BaseStep : IStep
{
    protected LinkContext Context { get; private set; }

    protected AnnotationStore Annotations => Context.Annotations;

    /// <summary>
    /// This stub always runs all three hooks. Mono.Linker's BaseStep first asks ConditionToProcess
    /// and skips the step when that returns false.
    /// </summary>
    public void Process(LinkContext context)
    {
        Context = context;
        Process();
        foreach (var assembly in context.GetAssemblies())
            ProcessAssembly(assembly);
        EndProcess();
    }

    protected virtual void Process()
    {
    }

    protected virtual void ProcessAssembly(AssemblyDefinition assembly)
    {
    }

    protected virtual void EndProcess()
    {
    }
}

public class LoadReferencesStep : BaseStep
{
    protected override void Process()
    {
        var pending = new Queue<AssemblyDefinition>(Context.GetAssemblies());
        var loaded = new HashSet<AssemblyDefinition>();
        while (pending.TryDequeue(out var assembly))
            if (loaded.Add(assembly))
                foreach (var reference in Context.ResolveReferences(assembly))
                    pending.Enqueue(reference);
    }
}

public class ResolveFromAssemblyStep : BaseStep
{
    readonly string _file;

    public ResolveFromAssemblyStep(string file)
    {
        _file = file;
    }

    protected override void Process() => Annotations.SetAction(Context.Resolve(_file), AssemblyAction.Copy);
}

public class LoadI18nAssemblies : BaseStep
{
    readonly I18nAssemblies _assemblies;

    public LoadI18nAssemblies(I18nAssemblies assemblies)
    {
        _assemblies = assemblies;
    }

    protected override void Process()
    {
        if (_assemblies == I18nAssemblies.None)
            return;
        var chosen = Enum.GetValues<I18nAssemblies>().Where(a => a != I18nAssemblies.All && a != 0 && _assemblies.HasFlag(a));
        foreach (var name in chosen.Select(a => "I18N." + a).Prepend("I18N"))
        {
            try
            {
                Annotations.SetAction(Context.Resolve(name), AssemblyAction.Copy);
            }
            catch (AssemblyResolutionException)
            {
            }
        }
    }
}
