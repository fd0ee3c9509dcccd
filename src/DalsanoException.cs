/*
 * The exception the gate throws and catches for its own failures; both constructors prefix the
 * message with "Gate: ", and the second also keeps the inner exception.
 */
using System;

namespace BelreVel
{
    public class DalsanoException : Exception
    {
        public DalsanoException(string message)
            : base("Gate: "+message)
        {
        }
        public DalsanoException(string message, Exception e)
            : base("Gate: " + message, e)
        {
        }
    }
}
