/*
 * Derives from SweepStep and changes none of its behavior.
 */
using Mono.Linker.Steps;

namespace UnityLinker.Steps;

public class UnitySweepStep : SweepStep
{
}
