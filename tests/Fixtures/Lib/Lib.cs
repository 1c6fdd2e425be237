/*
 * Fixture types that the linker tests link against, where the members that survive show why each
 * was kept. Used and Helper are reached from Game's Main, A to E are named only by the tests'
 * link.xml, x-api or descriptor files, and Lib.Engine covers MonoBehaviour subclasses and
 * [Preserve].
 */
using System;

namespace Lib
{
    public class Used
    {
        public int Field = 40, Unread;
        /// <summary>
        /// 40 plus Helper.Two's 2 is the 42 Game's Main checks.
        /// </summary>
        public int Value() => Field + Helper.Two();
        public void NotCalled() { }
        public int Property { get => Field; set { } }
        public event Action Event;
        public static void Gone() { }
    }

    static class Helper { public static int Two() => 2; }
    public class Unused { }
    public static class MissingType { public static void Run() { } }
    /// <summary>
    /// Tests expect Handle to be kept and Other removed.
    /// </summary>
    public class Native { public IntPtr Handle; public int Other; }
    public class A { public int F; public void M() { } }
    public class B { public int F, G; public void M() { } public void N() { } }
    public class C { public int F; public void M() { } }
    public class D { }
}

namespace Lib.Extra
{
    public class E { public void M() { } }
}

namespace UnityEngine
{
    public class MonoBehaviour { }
}

namespace Lib.Engine
{
    public class PreserveAttribute : Attribute { }
    public class Player : UnityEngine.MonoBehaviour { int _health; void Update() { } }
    public class Boss : Player { }
    [Preserve] public class Kept { }
    public class NotKept { }

    public class Holder
    {
        [Preserve] public int KeptField;
        public int OtherField;
        [Preserve] public void KeptMethod() { }
        public void OtherMethod() { }
        [Preserve] public int KeptProperty { get; set; }
    }
}
