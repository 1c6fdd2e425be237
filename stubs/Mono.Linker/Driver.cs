// Stand-in for the Mono.Linker library: driver helpers and pipeline.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Mono.Linker;

public class Driver
{
    /// <summary>
    /// The arguments are ignored in this stub. Mono.Linker's Driver keeps them to parse when it
    /// runs.
    /// </summary>
    public Driver(string[] args)
    {
    }

    protected static void AddCustomStep(Pipeline pipeline, string arg)
    {
        var target = arg[0] == '+' || arg[0] == '-' ? arg.Substring(1, arg.IndexOf(':') - 1) : null;
        var spec = (target == null ? arg : arg.Substring(arg.IndexOf(':') + 1)).Split(',', 2);
        var step = (IStep)Activator.CreateInstance(Assembly.LoadFrom(Path.GetFullPath(spec[1].Trim())).GetType(spec[0], true));
        if (target == null)
        {
            pipeline.AppendStep(step);
            return;
        }
        var at = pipeline.GetSteps().First(s => s.GetType().Name == target);
        if (arg[0] == '+')
            pipeline.AddStepAfter(at, step);
        else
            pipeline.AddStepBefore(at, step);
    }

    protected static I18nAssemblies ParseI18n(string names) =>
        names.Split(',').Aggregate(I18nAssemblies.None, (all, name) => all | Enum.Parse<I18nAssemblies>(name.Trim(), true));
}

public interface IStep
{
    void Process(LinkContext context);
}

public class Pipeline
{
    readonly List<IStep> _steps = new List<IStep>();

    public void AppendStep(IStep step) => _steps.Add(step);

    public void AddStepBefore(IStep target, IStep step) => _steps.Insert(_steps.IndexOf(target), step);

    public void AddStepAfter(IStep target, IStep step) => _steps.Insert(_steps.IndexOf(target) + 1, step);

    public void AddStepAfter(Type target, IStep step) => AddStepAfter(_steps.First(s => s.GetType() == target), step);

    public void RemoveStep(Type target) => _steps.RemoveAll(s => s.GetType() == target);

    public IStep[] GetSteps() => _steps.ToArray();

    public void Process(LinkContext context) => _steps.ForEach(step => step.Process(context));
}
