/*
 * Declares a sibling of PDF2IMGException that derives from Exception directly, so a catch for
 * either type never catches the other.
 */
using System;

namespace Dalrifen.PDF2IMG
{
    public class PDF2IMGWarningException : Exception
    {
        public PDF2IMGWarningException() { }

        public PDF2IMGWarningException(string message) : base(message) { }

        public PDF2IMGWarningException(string message, Exception inner) : base(message, inner) { }
    }
}
