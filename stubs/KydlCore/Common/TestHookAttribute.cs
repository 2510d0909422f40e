// Replacement of the core library (KydlCore), written from the mod's calls: marks a static method
// that the core's test lab (TestLab) calls by the name given here, e.g. "GunPowdered.arena".
using System;

namespace KydlCore.Common
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class TestHookAttribute : Attribute
    {
        public TestHookAttribute(string name) { Name = name; }
        public string Name { get; }
    }
}
