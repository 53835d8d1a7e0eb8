/*
 * Declares an empty class whose only member is a constructor that does nothing.
 */
using System.IO.Ports;

namespace Axon
{
    class UnusedCode
    {
        public UnusedCode()
        {
        }
    }
}
