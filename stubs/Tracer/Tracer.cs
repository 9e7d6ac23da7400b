// Stand-in for the imaging SDK's instrumentation (not part of the product): a tracer per type
// that writes its lines to System.Diagnostics.Trace.
using System;
using System.Diagnostics;

namespace HP.Imaging.Wjp.Sdk.Core.Framework
{
    public interface ITracer
    {
        void Debug(string message);
    }

    public static class InstrumentationFactory
    {
        public static ITracer CreateTracer(Type type)
        {
            return new TypeTracer(type.Name);
        }

        private class TypeTracer : ITracer
        {
            private readonly string _name;

            public TypeTracer(string name)
            {
                _name = name;
            }

            public void Debug(string message)
            {
                Trace.WriteLine(_name + ": " + message);
            }
        }
    }
}
