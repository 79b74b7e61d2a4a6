/*
 * Declares an exception type deriving directly from Exception, with empty, message, and
 * inner-exception constructors.
 */
using System;

namespace Dalrifen.PDF2IMG
{
    public class PDF2IMGException : Exception
    {
        public PDF2IMGException() { }

        public PDF2IMGException(string message) : base(message) { }

        public PDF2IMGException(string message, Exception inner) : base(message, inner) { }
    }
}
