// Stand-in for Emgu.CV's ScalarArray: a scalar passed where OpenCV takes an input array.
using System;
using Emgu.CV.Structure;

namespace Emgu.CV
{
    public class ScalarArray : IDisposable
    {
        internal readonly MCvScalar Value;

        public ScalarArray(MCvScalar scalar) => Value = scalar;

        public void Dispose()
        {
        }
    }
}
